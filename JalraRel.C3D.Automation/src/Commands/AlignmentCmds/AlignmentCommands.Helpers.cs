using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace JalraRel.C3D.Automation.Commands.AlignmentCmds
{
    internal static partial class AlignmentCommands
    {
        /// <summary>
        /// Each listed alignment (names trimmed, blanks skipped) with its name as listed; a name no
        /// alignment has adds "Alignment 'X' not found." to errors and is skipped.
        /// </summary>
        internal static IEnumerable<(string Name, Alignment Alignment)> ResolveAlignments(Transaction tr, Database db, IEnumerable<string> names, List<string> errors)
        {
            foreach (string rawName in names ?? Array.Empty<string>())
            {
                string name = (rawName ?? "").Trim();
                if (name.Length == 0) continue;
                Alignment alignment = ResolveAlignment(tr, db, name);
                if (alignment == null) errors.Add($"Alignment '{name}' not found.");
                else yield return (name, alignment);
            }
        }

        /// <summary>The alignment's first layout (not surface) profile of the name, without case; null if none.</summary>
        internal static Profile FindLayoutProfile(Transaction tr, Alignment alignment, string profileName) =>
            alignment.GetProfileIds().Cast<ObjectId>()
                .Select(id => tr.GetObject(id, OpenMode.ForRead) as Profile)
                .FirstOrDefault(p => p != null && !ListProfilesCommand.IsSurfaceProfile(p) && string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Creates an alignment with no geometry, for the callers that then add its fixed lines and
        /// curves themselves. The styles are passed by name, an id that names no style giving "".
        /// Returns ObjectId.Null when creation fails; the reason is appended to notes, which may be
        /// null.
        /// </summary>
        static ObjectId TryCreateAlignment(Database db, CivilDocument doc, string name, string layer, ObjectId styleId, ObjectId labelSetId, List<string> notes)
        {
            try
            {
                string StyleName(ObjectId id) => id.IsNull ? "" : (id.GetObject(OpenMode.ForRead) as StyleBase)?.Name ?? "";
                var alId = Alignment.Create(doc, name, "", layer, StyleName(styleId), StyleName(labelSetId));
                notes?.Add($"Created empty alignment '{name}' on layer '{layer}'.");
                return alId;
            }
            catch (Exception ex)
            {
                notes?.Add($"Empty alignment create failed: {ex.Message}");
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// The vertices of the polyline with the given (hex) handle, in order, with their Z. A
        /// lightweight polyline gives its vertices at its elevation; a 2D or 3D polyline gives the
        /// points at its whole parameters, which are its vertices. Bulges are not returned.
        /// </summary>
        static List<(double x, double y, double z)> ExtractPolylineVerts(Transaction tr, Database db, string handle)
        {
            var ent = tr.GetObject(ParseHandle(db, handle), OpenMode.ForRead);
            var verts = new List<(double x, double y, double z)>();
            if (ent is Polyline pl)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    var p = pl.GetPoint3dAt(i);
                    verts.Add((p.X, p.Y, p.Z));
                }
            }
            else if (ent is Polyline2d || ent is Polyline3d)
            {
                var c = (Curve)ent;
                for (int i = (int)Math.Round(c.StartParam); i <= (int)Math.Round(c.EndParam); i++)
                {
                    var p = c.GetPointAtParameter(i);
                    verts.Add((p.X, p.Y, p.Z));
                }
            }
            else
                throw new Exception($"Entity {handle} is not a polyline.");
            return verts;
        }
    }
}
