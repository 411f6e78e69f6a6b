/*
 * Marks clashes in the drawing without editing the pipe or corridor itself. The element is found
 * first: a pipe by name, or a corridor baseline reduced to its alignment's start-to-end chord. Its
 * endpoints are then either shifted into a proposed line or used as they are. The line is drawn
 * with ShowMitigationOptionsCommand.DrawLine, which creates the layer if it is missing. A note is
 * added at the line's midpoint with the local DrawNote, which does not create layers, so the line
 * must always be drawn before the note. Each step returns a JSON string whose handles are
 * uppercase hex.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    /// <summary>
    /// The clash "flag" steps: each marks a clash in the drawing for review and moves nothing.
    /// A detour flag draws the element's current line shifted offsetM along axis X or Y, in
    /// direction "+" or "-", on layer TT_CLASH_DETOUR (yellow), with a note naming the clash; an
    /// escalation flag draws the pipe's line with the note on layer TT_CLASH_ESCALATION (red).
    /// The handles of the drawn marker and note come back, so clear_mitigation_options or a user
    /// can find them.
    /// </summary>
    internal static class FlagClashMitigationCommand
    {
        /// <summary>
        /// Detour markers use colour 2 and escalation markers use colour 1. Whichever colour a
        /// layer is created with becomes that layer's colour.
        /// </summary>
        private const string DetourLayer = "TT_CLASH_DETOUR";
        private const string EscalationLayer = "TT_CLASH_ESCALATION";

        public static string FlagHorizontalDetour(Transaction tr, Database db, string networkName, string pipeName, string axis, double offsetM, string direction, string clashId)
        {
            try
            {
                // An empty networkName searches every network.
                var pipe = FindPipe(tr, db, networkName, pipeName);
                if (pipe == null) return Fail($"Pipe '{pipeName}' not found in network '{networkName}'.");
                return Detour(tr, db, "horizontal_detour", pipe.StartPoint, pipe.EndPoint, axis, offsetM, direction, clashId,
                    new { networkName = pipe.NetworkName, pipeName = pipe.Name });
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        /// <summary>
        /// The marker lies exactly on the pipe, and clashId and note go into the label text
        /// unchanged.
        /// </summary>
        public static string FlagEscalation(Transaction tr, Database db, string networkName, string pipeName, string clashId, string note)
        {
            try
            {
                var pipe = FindPipe(tr, db, networkName, pipeName);
                if (pipe == null) return Fail($"Pipe '{pipeName}' not found in network '{networkName}'.");
                // This must come before DrawNote, because DrawLine is what creates
                // EscalationLayer.
                string marker = ShowMitigationOptionsCommand.DrawLine(tr, db, pipe.StartPoint, pipe.EndPoint, 1, EscalationLayer);
                string label = DrawNote(tr, db, Mid(pipe.StartPoint, pipe.EndPoint), $"ESCALATE {clashId}: {note}", 1, EscalationLayer);
                return JsonConvert.SerializeObject(new
                {
                    success = true, kind = "escalation", clashId, note,
                    networkName = pipe.NetworkName, pipeName = pipe.Name,
                    markerHandle = marker, labelHandle = label, layer = EscalationLayer,
                });
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        /// <summary>
        /// Uses the first model space corridor whose name matches, ignoring case. Unlike the
        /// corridor search in ShowMitigationOptionsCommand, an entity that cannot be opened here
        /// fails the whole step.
        /// </summary>
        public static string FlagCorridorDetour(Transaction tr, Database db, string corridorName, string baselineName, string axis, double offsetM, string direction, string clashId)
        {
            try
            {
                Corridor corridor = null;
                var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in ms)
                    if (tr.GetObject(id, OpenMode.ForRead) is Corridor c && string.Equals(c.Name, corridorName, StringComparison.OrdinalIgnoreCase)) { corridor = c; break; }
                if (corridor == null) return Fail($"Corridor '{corridorName}' not found.");

                // No baseline name takes the first baseline.
                Baseline baseline = null;
                foreach (Baseline b in corridor.Baselines)
                    if (string.IsNullOrEmpty(baselineName) || string.Equals(b.Name, baselineName, StringComparison.OrdinalIgnoreCase)) { baseline = b; break; }
                // If the chosen baseline has no usable alignment, the step fails instead of trying
                // the next baseline. With no baseline name given, the message shows ''.
                if (baseline == null || !(tr.GetObject(baseline.AlignmentId, OpenMode.ForRead) is Alignment alignment))
                    return Fail($"Baseline '{baselineName}' not found in corridor '{corridor.Name}'.");

                // The baseline is drawn as its alignment's chord, start station to end station.
                double sx = 0, sy = 0, ex = 0, ey = 0;
                alignment.PointLocation(alignment.StartingStation, 0, ref sx, ref sy);
                alignment.PointLocation(alignment.EndingStation, 0, ref ex, ref ey);
                // Corridor endpoints are built with Z 0, so the current and proposed lines in the
                // reply carry no elevation.
                return Detour(tr, db, "corridor_detour", new Point3d(sx, sy, 0), new Point3d(ex, ey, 0), axis, offsetM, direction, clashId,
                    new { corridorName = corridor.Name, baselineName = baseline.Name, alignmentName = alignment.Name });
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        private static string Detour(Transaction tr, Database db, string kind, Point3d start, Point3d end, string axis, double offsetM, string direction, string clashId, object element)
        {
            // The axis is trimmed and uppercased, so " x" is accepted, while the direction is only
            // trimmed. Validation happens before anything is drawn.
            var a = (axis ?? "").Trim().ToUpperInvariant();
            var d = (direction ?? "").Trim();
            if (a != "X" && a != "Y") return Fail($"axis must be 'X' or 'Y' (got '{axis}').");
            if (d != "+" && d != "-") return Fail($"direction must be '+' or '-' (got '{direction}').");
            // Example: axis Y, direction "-", offsetM 2.5 gives a shift of (0, -2.5, 0), so a
            // start point of (10, 20, 5) becomes (10, 17.5, 5). A negative offsetM with "+" also
            // shifts the negative way.
            double signed = d == "-" ? -offsetM : offsetM;
            var shift = a == "X" ? new Vector3d(signed, 0, 0) : new Vector3d(0, signed, 0);
            Point3d newStart = start + shift, newEnd = end + shift;
            string marker = ShowMitigationOptionsCommand.DrawLine(tr, db, newStart, newEnd, 2, DetourLayer);
            // For that example the note reads "DETOUR <clashId>: Y-2.5 m".
            string label = DrawNote(tr, db, Mid(newStart, newEnd), $"DETOUR {clashId}: {a}{d}{offsetM} m", 2, DetourLayer);
            // The reply keeps the Z values, although DrawLine draws only X and Y.
            return JsonConvert.SerializeObject(new
            {
                success = true, kind, clashId, element, axis = a, direction = d, offsetM,
                current = new { start = P(start), end = P(end) },
                proposed = new { start = P(newStart), end = P(newEnd) },
                markerHandle = marker, labelHandle = label, layer = DetourLayer,
            });
        }

        /// <summary>The first pipe of that name, in the named network (any network when none is named).</summary>
        private static Pipe FindPipe(Transaction tr, Database db, string networkName, string pipeName)
        {
            // An empty pipe name finds nothing, so the caller reports the pipe as not found.
            if (string.IsNullOrEmpty(pipeName)) return null;
            // Networks come from the given database's civil document, not from the active
            // document. Lookups stop at the first match, in the order the IDs come back.
            foreach (ObjectId netId in CivilDocument.GetCivilDocument(db).GetPipeNetworkIds())
            {
                if (!(tr.GetObject(netId, OpenMode.ForRead) is Network network)) continue;
                if (!string.IsNullOrEmpty(networkName) && !string.Equals(network.Name, networkName, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (ObjectId pid in network.GetPipeIds())
                    if (tr.GetObject(pid, OpenMode.ForRead) is Pipe pipe && string.Equals(pipe.Name, pipeName, StringComparison.OrdinalIgnoreCase)) return pipe;
            }
            return null;
        }

        /// <summary>A note just above the point, on the layer the marker line already made; returns its handle.</summary>
        private static string DrawNote(Transaction tr, Database db, Point3d at, string text, int colorIndex, string layer)
        {
            // The note sits 0.3 above the point with height 0.5. Its layer is only assigned here,
            // not created, so the caller must create it beforehand.
            var note = new MText { Location = at + new Vector3d(0, 0.3, 0), TextHeight = 0.5, Contents = text, Layer = layer, ColorIndex = colorIndex };
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            ((BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite)).AppendEntity(note);
            tr.AddNewlyCreatedDBObject(note, true);
            return note.Handle.Value.ToString("X");
        }

        /// <summary>
        /// Takes the midpoint in all three coordinates.
        /// </summary>
        private static Point3d Mid(Point3d a, Point3d b) => new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
        private static object P(Point3d p) => new { x = p.X, y = p.Y, z = p.Z };
        private static string Fail(string message) => JsonConvert.SerializeObject(new { success = false, error = message });
    }
}
