using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace JalraRel.C3D.Automation.Geometry
{
    /// <summary>
    /// Samples an alignment at fixed station intervals, extracting centreline
    /// points and tangent directions via the Civil 3D API.
    /// </summary>
    public class SectionSampler
    {
        private readonly Alignment _alignment;
        private readonly double _interval;

        /// <param name="alignment">The Civil 3D alignment to sample.</param>
        /// <param name="interval">Station increment between samples (must be &gt; 0).</param>
        public SectionSampler(Alignment alignment, double interval)
        {
            if (alignment == null) throw new ArgumentNullException(nameof(alignment));
            if (interval <= 0) throw new ArgumentOutOfRangeException(nameof(interval), "Interval must be positive.");

            _alignment = alignment;
            _interval = interval;
        }

        /// <summary>
        /// Returns all stations from alignment start to end at the configured interval,
        /// inclusive of both endpoints.
        /// </summary>
        public List<SectionSample> Sample()
        {
            var samples = new List<SectionSample>();
            // Stations come from the alignment, so they include any non-zero starting station and
            // are not measured from zero.
            double start = _alignment.StartingStation;
            double end = _alignment.EndingStation;

            double station = start;
            // The 1e-6 slack lets a station that lands a hair past the end through accumulated
            // floating-point addition still be sampled.
            while (station <= end + 1e-6)
            {
                // Clamp to alignment range in case of floating-point overshoot
                double clampedStation = Math.Min(station, end);

                var sample = CreateSample(clampedStation);
                // Stations where the alignment query throws are dropped, so the list can hold
                // fewer samples than intervals and can have gaps.
                if (sample != null)
                    samples.Add(sample);

                // Stopping once the end station has been sampled keeps the endpoint from being
                // emitted twice. For example, start 0, end 25 and interval 10 give samples at 0,
                // 10, 20 and 25.
                if (clampedStation >= end - 1e-6) break;
                station += _interval;
            }

            return samples;
        }

        private SectionSample? CreateSample(double station)
        {
            try
            {
                // Offset 0.0 gives the centreline point
                double x = 0.0, y = 0.0;
                _alignment.PointLocation(station, 0.0, ref x, ref y);
                var point = new Point3d(x, y, 0.0);

                // Derive tangent via a small forward delta
                double delta = Math.Min(0.01, _alignment.EndingStation - station);
                double nextStation = Math.Min(station + delta, _alignment.EndingStation);

                double x2 = 0.0, y2 = 0.0;
                _alignment.PointLocation(nextStation, 0.0, ref x2, ref y2);
                var nextPoint = new Vector3d(x2 - x, y2 - y, 0.0);

                // Near the end of the alignment, sample backwards instead
                Vector3d tangent;
                // At the end station the forward step is zero, so the two points coincide. The
                // direction is then taken from a point 0.01 behind instead.
                if (Math.Abs(x2 - x) < 1e-9 && Math.Abs(y2 - y) < 1e-9)
                {
                    double prevStation = Math.Max(station - 0.01, _alignment.StartingStation);
                    double x3 = 0.0, y3 = 0.0;
                    _alignment.PointLocation(prevStation, 0.0, ref x3, ref y3);
                    // The difference runs from the earlier point to the current point, so the
                    // tangent still faces the direction of increasing station.
                    tangent = new Vector3d(x - x3, y - y3, 0.0).GetNormal();
                }
                else
                {
                    tangent = nextPoint.GetNormal();
                }

                return new SectionSample(station, point, tangent);
            }
            catch (Exception)
            {
                // Any failure of the alignment query skips this one station rather than aborting
                // the whole sampling run.
                return null;
            }
        }
    }
}
