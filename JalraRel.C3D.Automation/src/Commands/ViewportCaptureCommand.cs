/*
 * Captures the AutoCAD main window as a PNG in a temp subfolder and returns JSON that describes
 * the image and the current view. Run checks the document and window handle, may zoom the current
 * view to a center and radius read from the request JSON, reads the view extents, and renders the
 * window into a bitmap with PrintWindow. TryGetDrawingCropRect projects the view's corners to
 * screen pixels so the bitmap can be cut down to the drawing area; if no usable rectangle results,
 * the whole window is saved. DcsToWcs is shared by the zoom, crop and extents steps. Failures in
 * Run itself return an Err JSON, while zoom and crop failures are swallowed and an extents failure
 * is reported inside the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Snímek hlavního okna přes PrintWindow, oříznutý na oblast výkresu.
    /// </summary>
    internal static class ViewportCaptureCommand
    {
        /// <summary>
        /// Windows flag asking PrintWindow to render the window's full content rather than only
        /// what the classic paint path draws.
        /// </summary>
        private const uint PW_RENDERFULLCONTENT = 2;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Sequential layout so the struct matches the Win32 RECT that GetWindowRect fills with
        /// screen coordinates.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Always returns a JSON string, with success true and the image metadata, or the Err shape
        /// for the first failed check.
        /// </summary>
        public static string Run(Document doc, Database db, PipeRequest req)
        {
            if (doc == null) return Err("No active document.");

            IntPtr hwnd;
            try
            {
                hwnd = CoreApplication.MainWindow.Handle;
            }
            catch (System.Exception ex)
            {
                return Err("Could not resolve main window handle: " + ex.Message);
            }

            if (hwnd == IntPtr.Zero) return Err("Main window handle is not available.");
            // The rectangle is in screen coordinates and includes the frame; it is reused later to
            // turn screen points of the view into bitmap offsets.
            if (!GetWindowRect(hwnd, out RECT r)) return Err("GetWindowRect failed.");

            int width = r.Right - r.Left;
            int height = r.Bottom - r.Top;
            if (width <= 0 || height <= 0)
                return Err($"Window has non-positive size ({width}x{height}).");

            // Runs before the extents are read and before the capture, so both reflect the zoomed
            // view; it never fails the command.
            TryZoomToCaptureRegion(doc, req);

            int resultWidth = width;
            int resultHeight = height;

            string path;
            object extents = ReadViewExtents(doc);
            try
            {
                string outDir = Path.Combine(Path.GetTempPath(), "jalrarel-viewport-capture");
                Directory.CreateDirectory(outDir);
                // A new GUID name per call keeps captures from overwriting each other; nothing
                // here deletes older files.
                path = Path.Combine(outDir, $"{Guid.NewGuid():N}.png");

                using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // The HDC stays locked until ReleaseHdc, so it is released in finally even
                        // when PrintWindow fails and the exception goes to the outer catch.
                        IntPtr hdc = g.GetHdc();
                        try
                        {
                            if (!PrintWindow(hwnd, hdc, PW_RENDERFULLCONTENT))
                                throw new InvalidOperationException("PrintWindow returned false.");
                        }
                        finally
                        {
                            g.ReleaseHdc(hdc);
                        }
                    }

                    Rectangle? drawingCrop = TryGetDrawingCropRect(doc, r);
                    // The crop is used only when both sides exceed 32 pixels; a null or tiny
                    // rectangle falls back to saving the full window.
                    if (drawingCrop is { Width: > 32, Height: > 32 })
                    {
                        using var cropped = bmp.Clone(drawingCrop.Value, bmp.PixelFormat);
                        cropped.Save(path, ImageFormat.Png);
                        resultWidth = drawingCrop.Value.Width;
                        resultHeight = drawingCrop.Value.Height;
                    }
                    else
                    {
                        bmp.Save(path, ImageFormat.Png);
                    }
                }
            }
            catch (System.Exception ex)
            {
                return Err("Capture failed: " + ex.Message);
            }

            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["success"] = true,
                ["action"] = "viewport_capture",
                ["__type"] = "viewport_capture_image",
                ["imagePath"] = path,
                ["width"] = resultWidth,
                ["height"] = resultHeight,
                ["viewExtents"] = extents
            });
        }

        /// <summary>
        /// Z payloadu zoomne view na ploche props.centerPoint × (radius × 2).
        /// </summary>
        private static void TryZoomToCaptureRegion(Document doc, PipeRequest req)
        {
            // Any parse or view error leaves the view as it was.
            try
            {
                if (string.IsNullOrWhiteSpace(req?.RawJson)) return;
                JObject root = JObject.Parse(req.RawJson);
                JObject center = root["centerPoint"] as JObject;
                // radiusM takes precedence over radius; a missing radius or one below 1.0 means no
                // zoom.
                double? radius = root["radiusM"]?.Value<double?>() ?? root["radius"]?.Value<double?>();
                if (center == null || radius == null || radius.Value < 1.0) return;

                // Accepts lower- or upper-case coordinate keys; if both are missing the value
                // becomes NaN and the zoom is skipped.
                double cx = center.Value<double?>("x") ?? center.Value<double?>("X") ?? double.NaN;
                double cy = center.Value<double?>("y") ?? center.Value<double?>("Y") ?? double.NaN;
                if (double.IsNaN(cx) || double.IsNaN(cy)) return;

                using (doc.LockDocument())
                {
                    Editor ed = doc.Editor;
                    ViewTableRecord view = ed.GetCurrentView();

                    // The inverse maps the requested world point into view coordinates, where
                    // CenterPoint is expressed.
                    Matrix3d wcs2dcs = DcsToWcs(view).Inverse();
                    Point3d targetDcs = new Point3d(cx, cy, 0).TransformBy(wcs2dcs);

                    double aspect = view.Width / Math.Max(view.Height, 1e-6);
                    double extentM = radius.Value * 2.0;
                    // Okno = celý průměr oblasti; u úzkého pohledu rozšiřujeme width (jinak clip).
                    double newHeight = extentM;
                    double newWidth = newHeight * aspect;
                    // Both sides must cover the full diameter: radius 50 with aspect 1.6 gives 100
                    // by 160, while aspect 0.5 first gives width 50, so width becomes 100 and
                    // height 200.
                    if (newWidth < extentM)
                    {
                        newWidth = extentM;
                        newHeight = newWidth / Math.Max(aspect, 1e-6);
                    }

                    view.CenterPoint = new Point2d(targetDcs.X, targetDcs.Y);
                    view.Height = newHeight;
                    view.Width = newWidth;
                    ed.SetCurrentView(view);
                    // A failing screen refresh is ignored because the new view has already been
                    // set.
                    try
                    {
                        ed.UpdateScreen();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the view-to-world matrix: the plane of the view direction, then a shift to the
        /// target, then a rotation by the negative twist about the target; multiplication applies
        /// the right-hand matrix first, so this order matters.
        /// </summary>
        private static Matrix3d DcsToWcs(ViewTableRecord view)
        {
            Matrix3d result = Matrix3d.PlaneToWorld(view.ViewDirection);
            result = Matrix3d.Displacement(view.Target - Point3d.Origin) * result;
            result = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * result;
            return result;
        }

        private static Rectangle? TryGetDrawingCropRect(Document doc, RECT windowRect)
        {
            try
            {
                ViewTableRecord view = doc.Editor.GetCurrentView();
                Matrix3d dcsToWcs = DcsToWcs(view);
                double centerX = view.CenterPoint.X;
                double centerY = view.CenterPoint.Y;
                double halfWidth = view.Width / 2.0;
                double halfHeight = view.Height / 2.0;
                // The four view corners, CenterPoint plus or minus half the width and height in
                // view coordinates, are mapped to world points for projection.
                Point3d[] wcsCorners =
                {
                    new Point3d(centerX - halfWidth, centerY - halfHeight, 0).TransformBy(dcsToWcs),
                    new Point3d(centerX + halfWidth, centerY - halfHeight, 0).TransformBy(dcsToWcs),
                    new Point3d(centerX + halfWidth, centerY + halfHeight, 0).TransformBy(dcsToWcs),
                    new Point3d(centerX - halfWidth, centerY + halfHeight, 0).TransformBy(dcsToWcs)
                };

                int minX = int.MaxValue;
                int minY = int.MaxValue;
                int maxX = int.MinValue;
                int maxY = int.MinValue;
                foreach (Point3d wcs in wcsCorners)
                {
                    // The screen result is read through dynamic X and Y and cut to whole pixels.
                    dynamic screen = doc.Editor.PointToScreen(wcs, 0);
                    int sx = (int)(double)screen.X;
                    int sy = (int)(double)screen.Y;
                    if (sx < minX) minX = sx;
                    if (sy < minY) minY = sy;
                    if (sx > maxX) maxX = sx;
                    if (sy > maxY) maxY = sy;
                }

                int windowWidth = windowRect.Right - windowRect.Left;
                int windowHeight = windowRect.Bottom - windowRect.Top;
                // Screen pixels become bitmap offsets clamped at the window's left and top: Left
                // 100 and minX 150 give cropX 50, and the width is limited to what remains of the
                // window.
                int cropX = Math.Max(0, minX - windowRect.Left);
                int cropY = Math.Max(0, minY - windowRect.Top);
                int cropWidth = Math.Min(maxX - minX, windowWidth - cropX);
                int cropHeight = Math.Min(maxY - minY, windowHeight - cropY);
                // An empty or inverted span returns null, so Run saves the uncropped window.
                if (cropWidth <= 0 || cropHeight <= 0)
                    return null;
                return new Rectangle(cropX, cropY, cropWidth, cropHeight);
            }
            catch
            {
                // Any projection failure gives the same fallback as an empty rectangle.
                return null;
            }
        }

        /// <summary>
        /// The center is reported in world coordinates, the sizes in view units and the twist in
        /// degrees, each rounded to four decimals; a failure becomes an error entry so the capture
        /// still succeeds.
        /// </summary>
        private static object ReadViewExtents(Document doc)
        {
            try
            {
                ViewTableRecord view = doc.Editor.GetCurrentView();
                Point3d center = new Point3d(view.CenterPoint.X, view.CenterPoint.Y, 0)
                    .TransformBy(DcsToWcs(view));
                return new Dictionary<string, object>
                {
                    ["centerX"] = Math.Round(center.X, 4),
                    ["centerY"] = Math.Round(center.Y, 4),
                    ["heightModel"] = Math.Round(view.Height, 4),
                    ["widthModel"] = Math.Round(view.Width, 4),
                    ["viewTwistDeg"] = Math.Round(view.ViewTwist * 180.0 / Math.PI, 4)
                };
            }
            catch (System.Exception ex)
            {
                return new Dictionary<string, object> { ["error"] = "Could not read view extents: " + ex.Message };
            }
        }

        /// <summary>
        /// Error JSON carries one message in an errors array alongside success false.
        /// </summary>
        private static string Err(string msg)
        {
            return JsonConvert.SerializeObject(new { success = false, errors = new[] { msg } });
        }
    }
}
