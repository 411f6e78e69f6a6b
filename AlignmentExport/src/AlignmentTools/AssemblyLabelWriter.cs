using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JalraRel.C3D.Automation.Commands.AssemblyCmds
{
    /// <summary>
    /// Master-demand "assembly name" label: MText using the drawing <strong>Name</strong> FIELD
    /// (<c>%&lt;\AcObjProp Object(%&lt;\_ObjId nnn&gt;%).Name&gt;%</c>) centered below the bench assembly block.
    /// </summary>
    internal static class AssemblyLabelWriter
    {
        public const string TtAssemblyLabel = "TT_ASSEMBLY_LABEL";
        public const string CAnnoText = "C-ANNO-TEXT";
        private const double LabelGap = 3.0;
        private const double MatchRadius = 15.0;
        /// <summary>Pinned MText height for the assembly NAME.</summary>
        private const double LabelTextHeight = 2.5;

        /// <summary>
        /// Create or update the assembly-name field label. Returns MText handle string,
        /// or null when there is nothing to write (block missing) or an error occurred.
        /// </summary>
        public static string WriteAssemblyLabel(Transaction tr, Database db, ObjectId assemblyId, string name, Point3d insertionPoint, string mode, List<string> log)
        {
            if (assemblyId.IsNull)
            {
                return null;
            }
            EnsureRegApp(tr, db);
            EnsureLabelLayer(tr, db);
            Point3d anchor = GetLabelAnchor(tr, assemblyId, insertionPoint);
            string handle = assemblyId.Handle.ToString();
            // The object id as a decimal integer, formatted invariantly so the FIELD code and the
            // dedupe text search always use the same digits regardless of the current culture.
            string idText = assemblyId.OldIdPtr.ToInt64().ToString(CultureInfo.InvariantCulture);
            string contents = BuildNameFieldContents(assemblyId);
            bool updateInPlace = string.Equals(mode, "update_in_place", StringComparison.OrdinalIgnoreCase);
            // DEDUPE: never accumulate labels. Scan model space for any assembly-label MText that
            // belongs to this object (XData tag, AcObjProp text, or a Name field on the label layer
            // near the anchor) and reconcile before creating.
            List<ObjectId> existing = FindExistingLabels(tr, db, handle, idText, anchor);
            // In any mode other than "update_in_place", every matched label is erased and a fresh
            // one is created, so a re-run always ends with exactly one label.
            if (!updateInPlace && existing.Count > 0)
            {
                int erased = 0;
                foreach (ObjectId id in existing)
                {
                    if (TryErase(tr, id))
                    {
                        erased++;
                    }
                }
                if (erased > 0)
                {
                    log.Add($"Assembly label: erased {erased} stale label(s) before create.");
                }
                existing.Clear();
            }
            // Keep only the first one found.
            if (existing.Count > 1)
            {
                for (int i = 1; i < existing.Count; i++)
                {
                    TryErase(tr, existing[i]);
                }
                existing = new List<ObjectId>() { existing[0] };
            }

            if (existing.Count == 1)
            {
                // If the surviving id is not an MText, the code falls through and creates a new
                // label instead.
                MText label = tr.GetObject(existing[0], OpenMode.ForWrite, false, true) as MText;
                if (label != null)
                {
                    // Skipping the rewrite when the id text is already present keeps a label that
                    // already references this object, even if its other contents were edited, so
                    // repeated runs leave the text as it is.
                    if (label.Contents == null || label.Contents.IndexOf(idText, StringComparison.Ordinal) < 0)
                    {
                        label.Contents = contents;
                    }
                    label.Attachment = AttachmentPoint.MiddleCenter;
                    // The 0.01 tolerance avoids rewriting the location and logging a move for
                    // floating-point noise when the anchor has not really changed.
                    if (label.Location.DistanceTo(anchor) > 0.01)
                    {
                        label.Location = anchor;
                        log.Add($"Assembly label: moved to ({anchor.X:F1}, {anchor.Y:F1}).");
                    }
                    else
                    {
                        log.Add("Assembly label: already present — skipped duplicate.");
                    }
                    // The tag is rewritten even on reused labels, so a label found only by its
                    // field text or by position gets its XData tag back and is matched by tag on
                    // later runs.
                    WriteLabelTag(label, handle);
                    return label.Handle.ToString();
                }
            }
            try
            {
                MText created = new MText()
                {
                    Location = anchor,
                    Contents = contents,
                    TextHeight = LabelTextHeight,
                    Attachment = AttachmentPoint.MiddleCenter,
                    Layer = "C-ANNO-TEXT",
                    Width = 0.0
                };
                // SetDatabaseDefaults runs after the initializer and resets the layer and height,
                // so both are applied again right after it.
                created.SetDatabaseDefaults(db);
                created.Layer = "C-ANNO-TEXT";
                created.TextHeight = LabelTextHeight;
                // The tag is written before AppendEntity; the TT_ASSEMBLY_LABEL regapp was
                // registered by EnsureRegApp at the start, which the XData requires.
                WriteLabelTag(created, handle);
                BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                ObjectId newId = ((BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite)).AppendEntity(created);
                tr.AddNewlyCreatedDBObject(created, true);
                log.Add($"Assembly label: MText with Name FIELD at ({anchor.X:F1}, {anchor.Y:F1}) on {"C-ANNO-TEXT"} (centered below assembly).");
                return newId.Handle.ToString();
            }
            catch (System.Exception ex)
            {
                log.Add("Assembly label failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Point under the bench block in model space: <c>minY − gap</c> (same X as the insertion point),
        /// using the block's geometric extents when available.
        /// </summary>
        private static Point3d GetLabelAnchor(Transaction tr, ObjectId blockId, Point3d insertionPoint)
        {
            try
            {
                Entity block = tr.GetObject(blockId, OpenMode.ForRead) as Entity;
                if (block != null && !block.IsErased)
                {
                    Extents3d extents = block.GeometricExtents;
                    // X comes from the insertion point rather than the extents centre, so the
                    // label lines up with the insertion X; with minY = 100 the label is placed at
                    // Y = 97.
                    return new Point3d(insertionPoint.X, extents.MinPoint.Y - LabelGap, insertionPoint.Z);
                }
            }
            catch
            {
            }
            // Used when the block cannot be opened, is erased, or has no extents: 10 units below
            // the insertion point, e.g. Y = 50 gives Y = 40.
            return new Point3d(insertionPoint.X, insertionPoint.Y - 10.0, insertionPoint.Z);
        }

        /// <summary>
        /// MText <c>Contents</c>: AutoCAD <strong>Name</strong> FIELD referencing the given object id.
        /// </summary>
        private static string BuildNameFieldContents(ObjectId objectId)
        {
            string idText = objectId.OldIdPtr.ToInt64().ToString(CultureInfo.InvariantCulture);
            // Backslashes are escaped for C#, so the stored text is %<\AcObjProp Object(%<\_ObjId
            // N>%).Name>% with N being the id from OldIdPtr.
            return "%<\\AcObjProp Object(%<\\_ObjId " + idText + ">%).Name>%";
        }

        /// <summary>
        /// Collect assembly-name labels in model space that belong to this bench object. Matches:
        ///   • XData tag <c>TT_ASSEMBLY_LABEL</c> with the same payload id
        ///   • <c>AcObjProp</c> Name field referencing this object id
        ///   • MText on the label layer near the expected location with a Name field
        /// Used to heal duplicate/orphan labels left over from earlier operations.
        /// </summary>
        private static List<ObjectId> FindExistingLabels(Transaction tr, Database db, string handle, string idText, Point3d anchor)
        {
            List<ObjectId> matchedIds = new List<ObjectId>();
            // Handle values are used to dedupe, so one label is never listed twice even if it
            // satisfies several match rules.
            HashSet<long> visitedHandles = new HashSet<long>();

            void AddMatch(ObjectId id)
            {
                if (id.IsNull)
                {
                    return;
                }
                long handleValue = id.Handle.Value;
                if (visitedHandles.Add(handleValue))
                {
                    matchedIds.Add(id);
                }
            }

            BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                if (!id.IsNull)
                {
                    MText label;
                    try
                    {
                        // Opening with openErased = true and forceOpenOnLockedLayer = true lets
                        // labels on locked layers be examined; erased ones are then skipped below.
                        label = tr.GetObject(id, OpenMode.ForRead, false, true) as MText;
                    }
                    catch
                    {
                        continue;
                    }
                    if (label == null || label.IsErased)
                    {
                        continue;
                    }
                    string fromXData = ReadLabelTag(label);
                    if (fromXData == handle)
                    {
                        AddMatch(id);
                        continue;
                    }
                    string text = label.Contents ?? "";
                    // Both the id digits and "AcObjProp" must be present, which lowers the chance
                    // of matching unrelated text that merely contains the same number.
                    if (text.IndexOf(idText, StringComparison.Ordinal) >= 0 && text.IndexOf("AcObjProp", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        AddMatch(id);
                        continue;
                    }
                    // Same label layer near the expected anchor — catches labels whose XData tag
                    // was lost but that carry a Name field.
                    if (string.Equals(label.Layer, "C-ANNO-TEXT", StringComparison.OrdinalIgnoreCase))
                    {
                        // Fallback match within MatchRadius of the anchor; it does not check the
                        // id, so any untagged Name-field MText on this layer near the anchor is
                        // claimed as this assembly's label.
                        if (fromXData == null
                            && label.Location.DistanceTo(anchor) <= MatchRadius
                            && text.IndexOf("AcObjProp", StringComparison.OrdinalIgnoreCase) >= 0
                            && text.IndexOf(".Name", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            AddMatch(id);
                        }
                    }
                }
            }
            return matchedIds;
        }

        private static string ReadLabelTag(DBObject obj)
        {
            ResultBuffer buffer = obj.GetXDataForApplication("TT_ASSEMBLY_LABEL");
            if (buffer == null)
            {
                return null;
            }
            List<TypedValue> values = new List<TypedValue>();
            var enumerator = buffer.GetEnumerator();
            while (enumerator.MoveNext())
            {
                TypedValue value = (TypedValue)enumerator.Current;
                values.Add(value);
            }
            // The first value is the 1001 application name; the handle payload is the second
            // value, which matches the layout written by WriteLabelTag.
            if (values.Count < 2)
            {
                return null;
            }
            return values[1].Value?.ToString();
        }

        private static void WriteLabelTag(DBObject obj, string handle)
        {
            // Assigning XData replaces only this application's XData group and leaves other
            // applications' XData on the object untouched.
            obj.XData = new ResultBuffer(new TypedValue[2]
            {
                new TypedValue(1001, "TT_ASSEMBLY_LABEL"),
                new TypedValue(1000, handle)
            });
        }

        private static bool TryErase(Transaction tr, ObjectId id)
        {
            try
            {
                // Opening with forceOpenOnLockedLayer lets labels on locked layers be erased; any
                // failure is reported as false rather than thrown.
                DBObject obj = tr.GetObject(id, OpenMode.ForWrite, false, true);
                if (obj == null || obj.IsErased)
                {
                    return false;
                }
                obj.Erase();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void EnsureRegApp(Transaction tr, Database db)
        {
            RegAppTable table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (table.Has("TT_ASSEMBLY_LABEL"))
            {
                return;
            }
            table.UpgradeOpen();
            RegAppTableRecord record = new RegAppTableRecord();
            record.Name = "TT_ASSEMBLY_LABEL";
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        private static void EnsureLabelLayer(Transaction tr, Database db)
        {
            LayerTable table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (table.Has("C-ANNO-TEXT"))
            {
                return;
            }
            table.UpgradeOpen();
            LayerTableRecord record = new LayerTableRecord();
            record.Name = "C-ANNO-TEXT";
            // ACI 7 shows as white or black depending on the background; this is applied only when
            // the layer is created, and an existing layer is never modified.
            record.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }
    }
}
