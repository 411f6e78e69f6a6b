/*
 * Creates line, line-string and text elements in the active DGN model from master-unit
 * coordinates. Each public method checks its input and converts points to model coordinates
 * through DraftContext.ToUor. It then builds the element, applies the level (and colour or weight
 * where the method accepts them) and adds the element to the model. Each returns an anonymous
 * result holding the new element id and the level read back from the element. The methods share no
 * state: every call fetches the active model again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace JalraRel.ORD.Automation.Services
{
    // DGN-native draw subsystem for ord.draft.
    // All elements are added to the active model through the DgnPlatform API only --
    // no COM, no Win32 dialog automation.
    internal sealed class DraftDrawModeling
    {
        /// <summary>
        /// A missing third coordinate becomes z = 0, and entries past the third are ignored. The
        /// returned levelName is read back from the element's LevelId after ApplyLevel, so it names
        /// the level actually set rather than echoing the argument.
        /// </summary>
        public object DrawLine(double[] start, double[] end, string levelName = null)
        {
            ValidatePoint(start, "start");
            ValidatePoint(end, "end");

            DgnModel model = DraftContext.GetActiveModel();
            DPoint3d p1 = DraftContext.ToUor(model, start[0], start[1], start.Length > 2 ? start[2] : 0);
            DPoint3d p2 = DraftContext.ToUor(model, end[0], end[1], end.Length > 2 ? end[2] : 0);
            DSegment3d segment = new DSegment3d(p1, p2);
            LineElement element = new LineElement(model, null, segment);
            // The level is applied before AddToModel so the element is stored with it already set.
            DraftContext.ApplyLevel(element, model, levelName);
            element.AddToModel();

            return new
            {
                success = true,
                elementId = DraftContext.ElementIdString(element),
                kind = "Line",
                levelName = DraftContext.ResolveLevelName(model, element.LevelId)
            };
        }

        public object DrawPolyline(JArray pointsToken, string levelName = null, bool closed = false, int? colorIndex = null, int? weight = null)
        {
            // Points are mapped to vertices in input order, with z = 0 for any point that has only
            // two values.
            List<double[]> points = DraftContext.ParsePoints(pointsToken, true);
            DgnModel model = DraftContext.GetActiveModel();
            DPoint3d[] vertices = points
                .Select(p => DraftContext.ToUor(model, p[0], p[1], p.Length > 2 ? p[2] : 0))
                .ToArray();

            // Closing appends a copy of the first vertex to the line string. Three input points
            // give four vertices, while vertexCount in the result still reports the three input
            // points. An empty vertex array skips this step.
            if (closed && vertices.Length > 0)
            {
                DPoint3d[] closedVertices = new DPoint3d[vertices.Length + 1];
                Array.Copy(vertices, closedVertices, vertices.Length);
                closedVertices[vertices.Length] = vertices[0];
                vertices = closedVertices;
            }

            LineStringElement element = new LineStringElement(model, null, vertices);
            DraftContext.ApplyLevel(element, model, levelName);
            // Colour and weight are passed on as nullable values; DrawLine and DrawCircle never
            // call ApplyColorWeight.
            DraftContext.ApplyColorWeight(element, colorIndex, weight);
            element.AddToModel();

            return new
            {
                success = true,
                elementId = DraftContext.ElementIdString(element),
                kind = "LineString",
                vertexCount = points.Count,
                closed,
                levelName = DraftContext.ResolveLevelName(model, element.LevelId)
            };
        }

        // Circles are drawn as closed 36-segment LineStrings.
        public object DrawCircle(double[] center, double radius, string levelName = null)
        {
            ValidatePoint(center, "center");
            // Zero and negative radii are rejected before the model is touched.
            if (radius <= 0)
            {
                throw new ArgumentException("radius must be > 0");
            }

            DgnModel model = DraftContext.GetActiveModel();
            DPoint3d c = DraftContext.ToUor(model, center[0], center[1], center.Length > 2 ? center[2] : 0);
            // The centre goes through ToUor, but the radius is scaled here by multiplying with
            // UorPerMaster: radius 5 with 10000 per master unit gives r = 50000.
            double scale = model.GetModelInfo().UorPerMaster;
            double r = radius * scale;
            const int segments = 36;
            DPoint3d[] vertices = new DPoint3d[segments + 1];
            // The loop runs segments + 1 times so the last vertex, at angle 2π, returns to the
            // first and closes the ring. For example, i = 9 gives 90° and the point (c.X, c.Y +
            // r). Every vertex takes the centre's Z.
            for (int i = 0; i <= segments; i++)
            {
                double angle = 2.0 * Math.PI * i / segments;
                vertices[i] = new DPoint3d(c.X + r * Math.Cos(angle), c.Y + r * Math.Sin(angle), c.Z);
            }

            LineStringElement element = new LineStringElement(model, null, vertices);
            DraftContext.ApplyLevel(element, model, levelName);
            element.AddToModel();

            return new
            {
                success = true,
                elementId = DraftContext.ElementIdString(element),
                kind = "LineString",
                shape = "circle",
                radius,
                levelName = DraftContext.ResolveLevelName(model, element.LevelId)
            };
        }

        public object AddText(
            string text,
            double[] location,
            string levelName = null,
            string textStyleName = null,
            double? height = null,
            int? colorIndex = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("text is required");
            }
            ValidatePoint(location, "location");

            DgnModel model = DraftContext.GetActiveModel();
            DgnFile file = model.GetDgnFile();
            // A blank style name falls back to "Standard", which is then looked up by name in the
            // model's DGN file.
            string styleName = string.IsNullOrWhiteSpace(textStyleName) ? "Standard" : textStyleName;
            DgnTextStyle style = DgnTextStyle.GetByName(styleName, file);

            // A missing style is created and added to the file, with height and width both set to
            // height (2.5 when null) times UorPerMaster. When the style already exists, the height
            // argument is not used at all.
            if (style == null)
            {
                style = new DgnTextStyle(styleName, file);
                double styleHeight = height ?? 2.5;
                style.SetProperty(TextStyleProperty.Height, styleHeight * model.GetModelInfo().UorPerMaster);
                style.SetProperty(TextStyleProperty.Width, styleHeight * model.GetModelInfo().UorPerMaster);
                style.Add(file);
            }

            DPoint3d origin = DraftContext.ToUor(model, location[0], location[1], location.Length > 2 ? location[2] : 0);
            // The block takes its size from the style and is placed by setting its user origin to
            // the converted location before the element is created from it.
            TextBlock block = new TextBlock(style, model);
            block.AppendText(text);
            block.SetUserOrigin(origin);

            TextElement element = (TextElement)TextHandlerBase.CreateElement(null, block);
            DraftContext.ApplyLevel(element, model, levelName);
            // Only colour is applied to text; weight is passed as null.
            DraftContext.ApplyColorWeight(element, colorIndex, null);
            element.AddToModel();

            return new
            {
                success = true,
                elementId = DraftContext.ElementIdString(element),
                kind = "Text",
                text,
                textStyle = styleName,
                levelName = DraftContext.ResolveLevelName(model, element.LevelId)
            };
        }

        /// <summary>
        /// Accepts any array with at least two entries; callers read z only when a third entry
        /// exists.
        /// </summary>
        private static void ValidatePoint(double[] pt, string name)
        {
            if (pt == null || pt.Length < 2)
            {
                throw new ArgumentException(name + " must be [x, y] or [x, y, z]");
            }
        }
    }
}
