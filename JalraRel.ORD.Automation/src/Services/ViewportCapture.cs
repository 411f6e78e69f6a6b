/*
 * Reads the image size and output path from the request, then fits the active model's range into
 * the canvas. It draws each graphic element's points as a polyline, or as text at its first point,
 * and saves the bitmap as PNG. It returns the path, size, element count and model range.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Newtonsoft.Json.Linq;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Writes the active view, fitted to the active model's extents, to a PNG file: every graphic
    /// element's geometry as read by DraftContext, text at its origin. Request fields: outputPath
    /// (default: a new file in the temp folder), width and height in pixels (default 1200 x 900).
    /// </summary>
    internal static class ViewportCapture
    {
        public static object Capture(JObject req)
        {
            // Fractional sizes are truncated, so 800.7 becomes 800.
            int width = (int)(JsonHelpers.GetDouble(req, "width") ?? 1200);
            int height = (int)(JsonHelpers.GetDouble(req, "height") ?? 900);
            if (width <= 0 || height <= 0)
                throw new ArgumentException("width and height must be > 0");
            string path = JsonHelpers.GetString(req, "outputPath");
            // The default file name carries the time down to milliseconds.
            if (string.IsNullOrWhiteSpace(path))
                path = Path.Combine(Path.GetTempPath(), "ord-viewport-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
            path = Path.GetFullPath(path);

            DgnModel model = DraftContext.GetActiveModel();
            bool hasRange = DraftContext.TryGetModelRangeUor(model, out DRange3d range);
            // The view keeps the model's aspect ratio inside a 5% margin; an empty model shows an empty view.
            double spanX = hasRange ? Math.Max(range.High.X - range.Low.X, 1e-9) : 1;
            // The 1e-9 floor prevents division by zero when the range is flat, such as a single
            // horizontal line whose Y span is 0.
            double spanY = hasRange ? Math.Max(range.High.Y - range.Low.Y, 1e-9) : 1;
            // For example, a range of 1000 x 500 UOR on a 1200 x 900 canvas gives min(1.2, 1.8) =
            // 1.2, then a scale of 1.08. The drawing then spans 1080 x 540 pixels.
            double scale = 0.9 * Math.Min(width / spanX, height / spanY);
            double midX = hasRange ? (range.Low.X + range.High.X) / 2 : 0, midY = hasRange ? (range.Low.Y + range.High.Y) / 2 : 0;
            // Maps the range centre to the canvas centre and flips Y, because pixel rows grow
            // downward.
            PointF ToPixel(DPoint3d p) => new PointF((float)(width / 2.0 + (p.X - midX) * scale), (float)(height / 2.0 - (p.Y - midY) * scale));

            int drawn = 0;
            using (var bitmap = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.White, 1))
            using (var font = new Font(FontFamily.GenericSansSerif, 10))
            {
                g.Clear(Color.Black);
                foreach (Element element in model.GetGraphicElements().Where(e => e != null && !e.IsDeleted && e.IsGraphics))
                {
                    SceneElementGeometry geometry = DraftContext.ReadElementGeometry(model, element);
                    // Elements with no points are neither drawn nor counted.
                    if (geometry.Points.Count == 0) continue;
                    if (geometry.Kind == "text")
                        g.DrawString(geometry.TextValue ?? "", font, Brushes.White, ToPixel(geometry.Points[0]));
                    else if (geometry.Points.Count > 1)
                        g.DrawLines(pen, geometry.Points.Select(ToPixel).ToArray());
                    // A non-text element with a single point is counted even though no line is
                    // drawn for it.
                    drawn++;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                bitmap.Save(path, ImageFormat.Png);
            }

            // Drawing uses raw UOR values, while the reported view is converted with FromUor and
            // rounded to 4 decimals. The view is null when the model has no range.
            return new
            {
                success = true,
                path,
                format = "png",
                width,
                height,
                elementCount = drawn,
                view = hasRange
                    ? new
                    {
                        minX = Math.Round(DraftContext.FromUor(model, range.Low.X), 4),
                        minY = Math.Round(DraftContext.FromUor(model, range.Low.Y), 4),
                        maxX = Math.Round(DraftContext.FromUor(model, range.High.X), 4),
                        maxY = Math.Round(DraftContext.FromUor(model, range.High.Y), 4),
                    }
                    : null,
            };
        }
    }
}
