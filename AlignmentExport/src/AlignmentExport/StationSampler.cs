/*
 * Walks an alignment from its starting station to its ending station at a fixed interval and
 * builds an OffsetFrame for each station. Each frame's origin is the centerline point at that
 * station. Its direction comes from a chord of up to 0.01 stations ahead, or behind at the end. A
 * station whose frame fails is dropped, and the last frame sits exactly on the ending station. The
 * constructor rejects a null alignment and a non-positive interval.
 */
namespace AlignmentExport
{
    using Autodesk.AutoCAD.Geometry;
    using System;
    using System.Collections.Generic;

    public class StationSampler
    {
        private readonly Autodesk.Civil.DatabaseServices.Alignment alignment;
        private readonly double interval;

        public StationSampler(Autodesk.Civil.DatabaseServices.Alignment alignment, double interval)
        {
            if (alignment == null)
            {
                throw new ArgumentNullException(nameof(alignment));
            }

            if (interval <= 0d)
            {
                throw new ArgumentOutOfRangeException(nameof(interval), "Interval must be positive.");
            }

            this.alignment = alignment;
            this.interval = interval;
        }

        public List<OffsetFrame> SampleFrames()
        {
            List<OffsetFrame> frames = new List<OffsetFrame>();
            double startStation = alignment.StartingStation;
            double endStation = alignment.EndingStation;
            // The loop may overshoot by one interval, and Math.Min clamps that step to the end.
            // For example, start 0, end 25 and interval 10 give stations 0, 10, 20 and 25.
            for (double current = startStation; current < endStation + interval; current += interval)
            {
                double station = Math.Min(current, endStation);
                OffsetFrame frame = this.CreateFrame(station);
                if (frame != null)
                {
                    frames.Add(frame);
                }

                // The loop stops once the end station is reached, within 1e-6, so no duplicate end
                // frame is added.
                if (station >= endStation - 1e-06)
                {
                    break;
                }
            }

            return frames;
        }

        private OffsetFrame CreateFrame(double station)
        {
            try
            {
                double x = 0d;
                double y = 0d;
                alignment.PointLocation(station, 0d, ref x, ref y);
                double z = 0d;
                Point3d origin = new Point3d(x, y, z);
                // The forward chord is 0.01, or half the remaining length near the end. At the
                // ending station it is 0, so both points match, and the code falls back to the
                // previous station. Subtracting in reverse keeps the direction pointing ahead.
                double delta = Math.Min(0.01, (alignment.EndingStation - station) * 0.5);
                double nextStation = Math.Min(station + delta, alignment.EndingStation);
                double otherX = 0d;
                double otherY = 0d;
                alignment.PointLocation(nextStation, 0d, ref otherX, ref otherY);
                Vector3d direction;
                if (Math.Abs(otherX - x) < 1e-09 && Math.Abs(otherY - y) < 1e-09)
                {
                    double backDelta = Math.Min(0.01, (station - alignment.StartingStation) * 0.5);
                    double previousStation = Math.Max(station - backDelta, alignment.StartingStation);
                    alignment.PointLocation(previousStation, 0d, ref otherX, ref otherY);
                    direction = new Vector3d(x - otherX, y - otherY, 0d).GetNormal();
                }
                else
                {
                    direction = new Vector3d(otherX - x, otherY - y, 0d).GetNormal();
                }

                // The station value is passed as the frame's Offset argument.
                return new OffsetFrame(station, origin, direction);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
