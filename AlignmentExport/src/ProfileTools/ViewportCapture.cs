/*
 * Takes a PNG screenshot of the AutoCAD main window and returns a JSON string describing it. The
 * request can first zoom and pan the current view onto a world point and radius. The window's
 * screen rectangle is read before that view change, and the pixels are grabbed after it. The grab
 * is then optionally cropped to the screen box of the current view and written to a temp file. The
 * JSON holds the file path, the pixel size and the view's extents, and every failure path returns
 * the `Fail` error JSON instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AlignmentExport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ProfileTools
{
    /// <summary>
    /// Captures the AutoCAD main window as a PNG.
    /// The caller may pass an optional region of interest (center point + radius in drawing units);
    /// it is applied to the current view (zoom/pan) before the pixels are grabbed. Applying it is
    /// best-effort and swallows exceptions so the caller still gets a raster.
    /// </summary>
    internal static class ViewportCapture
    {
        private const uint PwRenderFullContent = 0x02; // PW_RENDERFULLCONTENT — needed to capture DirectX/OpenGL viewports.

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out WindowRect lpRect);

        /// <summary>
        /// Returns the success JSON or a `Fail` JSON, never throws for capture errors. The view
        /// extents are read after `ApplyRegionOfInterest`, so they describe the zoomed view that is
        /// actually captured.
        /// </summary>
        public static string CaptureViewport(Document a, Database b, PipeRequest c)
        {
            if (a == null) return Fail("No active document.");

            // Resolve the main AutoCAD window handle.
            IntPtr d;
            try { d = Application.MainWindow.Handle; }
            catch (Exception e) { return Fail("Could not resolve main window handle: " + e.Message); }
            if (d == IntPtr.Zero) return Fail("Main window handle is not available.");

            if (!GetWindowRect(d, out var f))
                return Fail("GetWindowRect failed.");

            // Pixel size comes from the Win32 rectangle; for example, Left 100 and Right 1380 give
            // a width `g` of 1280.
            var g = f.Right - f.Left;
            var h = f.Bottom - f.Top;
            if (g <= 0 || h <= 0) return Fail($"Window has non-positive size ({g}x{h}).");

            ApplyRegionOfInterest(a, c);

            string imagePath;
            int imageWidth = g;
            int imageHeight = h;
            object wndPayload = GetViewExtents(a);
            try
            {
                var tempDir = Path.Combine(Path.GetTempPath(), "jalrarel-viewport-capture");
                Directory.CreateDirectory(tempDir);
                // The GUID in "N" format gives a unique 32-hex-digit name per capture, so repeated
                // captures never overwrite each other.
                imagePath = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".png");

                using (var bmp = new Bitmap(g, h, PixelFormat.Format32bppArgb))
                {
                    using (var gfx = Graphics.FromImage(bmp))
                    {
                        // The HDC must be released before the bitmap is saved or cloned; the
                        // finally block also releases it when `PrintWindow` fails.
                        var hdc = gfx.GetHdc();
                        try
                        {
                            var ok = PrintWindow(d, hdc, PwRenderFullContent);
                            // The exception is caught by the outer catch and returned as "Capture
                            // failed: PrintWindow returned false.".
                            if (!ok) throw new InvalidOperationException("PrintWindow returned false.");
                        }
                        finally { gfx.ReleaseHdc(hdc); }
                    }

                    // Optional region of interest: compute the visible sub-rectangle and crop.
                    var roi = ComputeCropRectangle(a, f);
                    // Crops only when both sides exceed 32 pixels; otherwise the full window is
                    // saved and the reported size stays `g` by `h`.
                    if (roi.HasValue && roi.Value.Width > 32 && roi.Value.Height > 32)
                    {
                        using (var cropped = bmp.Clone(roi.Value, bmp.PixelFormat))
                        {
                            cropped.Save(imagePath, ImageFormat.Png);
                            imageWidth = roi.Value.Width;
                            imageHeight = roi.Value.Height;
                        }
                    }
                    else bmp.Save(imagePath, ImageFormat.Png);
                }
            }
            catch (Exception ex) { return Fail("Capture failed: " + ex.Message); }

            var payload = new Dictionary<string, object>
            {
                ["success"] = true,
                ["action"] = "viewport_capture",
                ["__type"] = "viewport_capture_image",
                ["imagePath"] = imagePath,
                ["width"] = imageWidth,
                ["height"] = imageHeight,
                ["viewExtents"] = wndPayload,
            };
            return JsonConvert.SerializeObject(payload);
        }

        // ===== optional region-of-interest support =====

        private static void ApplyRegionOfInterest(Document a, PipeRequest b)
        {
            try
            {
                // All input comes from the raw request JSON, and any missing field silently leaves
                // the view unchanged.
                if (string.IsNullOrWhiteSpace(b?.GetRawJson())) return;
                var j = JObject.Parse(b.GetRawJson());
                var center = j["centerPoint"] as JObject;
                // `radiusM` takes priority over `radius`. A radius below 1 drawing unit, or a
                // non-numeric token (which throws into the outer catch), skips the zoom.
                var radius = j["radiusM"]?.Value<double?>() ?? j["radius"]?.Value<double?>();
                if (center == null || !radius.HasValue || radius.Value < 1.0) return;
                var cx = center.Value<double?>("x") ?? center.Value<double?>("X") ?? double.NaN;
                var cy = center.Value<double?>("y") ?? center.Value<double?>("Y") ?? double.NaN;
                if (double.IsNaN(cx) || double.IsNaN(cy)) return;

                using (DocumentLock dl = a.LockDocument())
                {
                    var ed = a.Editor;
                    var view = ed.GetCurrentView();
                    var m = GetViewTransform(view);
                    var inv = m.Inverse();
                    // The request point is taken as a world point at Z 0. The inverse of the
                    // DCS-to-WCS transform maps it into the view's display coordinates, which is
                    // what `CenterPoint` expects.
                    var modelPt = new Point3d(cx, cy, 0).TransformBy(inv);
                    var aspect = view.Width / Math.Max(view.Height, 1e-6);
                    var newHeight = radius.Value * 2.0;
                    var newWidth = newHeight * aspect;
                    // in portrait viewports fit the diameter to the width instead of the height
                    if (newWidth < newHeight) { newWidth = newHeight; newHeight = newWidth / Math.Max(aspect, 1e-6); }
                    view.CenterPoint = new Point2d(modelPt.X, modelPt.Y);
                    view.Height = newHeight;
                    view.Width = newWidth;
                    ed.SetCurrentView(view);
                    // A failed screen refresh is ignored so the view change still counts.
                    try { ed.UpdateScreen(); } catch { }
                }
            }
            catch { /* best-effort only */ }
        }

        /// <summary>
        /// Builds the display-to-world transform: plane of the view direction, moved to the target,
        /// then rotated by the negative twist about the view direction through the target.
        /// </summary>
        private static Matrix3d GetViewTransform(ViewTableRecord a)
        {
            var r = Matrix3d.PlaneToWorld(a.ViewDirection);
            r = Matrix3d.Displacement(a.Target - Point3d.Origin) * r;
            r = Matrix3d.Rotation(-a.ViewTwist, a.ViewDirection, a.Target) * r;
            return r;
        }

        /// <summary>
        /// Projects the four corners of the current view to world and then to screen pixels, and
        /// returns their bounding box relative to the window. Any exception yields null, which
        /// makes the caller save the uncropped frame.
        /// </summary>
        private static Rectangle? ComputeCropRectangle(Document a, WindowRect b)
        {
            try
            {
                var view = a.Editor.GetCurrentView();
                var m = GetViewTransform(view);
                var cx = view.CenterPoint.X;
                var cy = view.CenterPoint.Y;
                var halfW = view.Width / 2.0;
                var halfH = view.Height / 2.0;
                var corners = new[]
                {
                    new Point3d(cx - halfW, cy - halfH, 0).TransformBy(m),
                    new Point3d(cx + halfW, cy - halfH, 0).TransformBy(m),
                    new Point3d(cx + halfW, cy + halfH, 0).TransformBy(m),
                    new Point3d(cx - halfW, cy + halfH, 0).TransformBy(m),
                };
                int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
                foreach (var p in corners)
                {
                    // `dynamic` reads `X` and `Y` off whatever `PointToScreen` returns for
                    // viewport 0. The values are truncated to whole pixels.
                    dynamic screenPt = a.Editor.PointToScreen(p, 0);
                    int sx = (int)(double)screenPt.X;
                    int sy = (int)(double)screenPt.Y;
                    if (sx < minX) minX = sx;
                    if (sy < minY) minY = sy;
                    if (sx > maxX) maxX = sx;
                    if (sy > maxY) maxY = sy;
                }
                var w = b.Right - b.Left;
                var h = b.Bottom - b.Top;
                // Converts to window-relative pixels; with window Left 100 and minX 150, relX is
                // 50, while a corner left of the window clamps to 0.
                var relX = Math.Max(0, minX - b.Left);
                var relY = Math.Max(0, minY - b.Top);
                // keep ROI inside the captured window rectangle, ensure a positive size
                var relW = Math.Min(maxX - minX, w - relX);
                var relH = Math.Min(maxY - minY, h - relY);
                if (relW <= 0 || relH <= 0) return null;
                return new Rectangle(relX, relY, relW, relH);
            }
            catch { return null; }
        }

        /// <summary>
        /// Reports the view center in world coordinates, its height and width in drawing units, and
        /// the twist in degrees, all rounded to 4 decimals. A read failure returns an `error` entry
        /// instead of aborting the capture.
        /// </summary>
        private static object GetViewExtents(Document a)
        {
            try
            {
                var view = a.Editor.GetCurrentView();
                var m = GetViewTransform(view);
                var c = new Point3d(view.CenterPoint.X, view.CenterPoint.Y, 0).TransformBy(m);
                return new Dictionary<string, object> {
                    ["centerX"] = Math.Round(c.X, 4),
                    ["centerY"] = Math.Round(c.Y, 4),
                    ["heightModel"] = Math.Round(view.Height, 4),
                    ["widthModel"] = Math.Round(view.Width, 4),
                    ["viewTwistDeg"] = Math.Round(view.ViewTwist * 180.0 / Math.PI, 4),
                };
            }
            catch (Exception e) { return new Dictionary<string, object> { ["error"] = "Could not read view extents: " + e.Message }; }
        }

        /// <summary>
        /// Wraps the single message in an `ErrorResult` whose first value is false.
        /// </summary>
        private static string Fail(string a) =>
            JsonConvert.SerializeObject(new ErrorResult<bool, string[]>(false, new[] { a }));

        /// <summary>
        /// Sequential layout keeps the fields in the Left, Top, Right, Bottom order of the Win32
        /// RECT that `GetWindowRect` fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowRect { public int Left, Top, Right, Bottom; }
    }
}
