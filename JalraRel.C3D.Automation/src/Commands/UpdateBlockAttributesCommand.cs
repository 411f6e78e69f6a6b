/*
 * Updates one block reference on a named layout. It finds the reference by hex handle or, failing
 * that, by block name in the layout's block table record. It can then set the reference's
 * rotation, turning its attributes with it, and writes attribute values from the request. When the
 * reference has no attributes at all, it builds them from the block definition, copying placement
 * and text from a source reference when one is given. All objects are opened through the caller's
 * transaction. A missing layout or block throws InvalidOperationException; otherwise a JSON
 * summary is returned.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
    internal static class UpdateBlockAttributesCommand
    {
        public static string Run(
            Transaction tr,
            Database db,
            PipeRequest req)
        {
            var sheetName = req.SheetName?.Trim();

            var layoutDict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            if (!layoutDict.Contains(sheetName))
                throw new InvalidOperationException($"Layout '{sheetName}' not found.");

            var layout = (Layout)tr.GetObject(layoutDict.GetAt(sheetName), OpenMode.ForRead);
            var paperSpace = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);

            BlockReference? blkRef = null;

            // Locate by handle first, then by name
            if (!string.IsNullOrWhiteSpace(req.BlockHandle))
            {
                // The handle is hex text, so "2A3F" becomes 10815, and non-hex text throws from
                // Convert. The handle is not checked against this layout. If it names something
                // other than a block reference, blkRef stays null and the name search runs.
                var handle = new Handle(Convert.ToInt64(req.BlockHandle.Trim(), 16));
                if (db.TryGetObjectId(handle, out var id) && !id.IsNull)
                    blkRef = tr.GetObject(id, OpenMode.ForWrite) as BlockReference;
            }

            if (blkRef == null && !string.IsNullOrWhiteSpace(req.BlockName))
            {
                // Only this layout's block table record is scanned, and the first reference whose
                // definition name matches case-insensitively wins.
                foreach (ObjectId eid in paperSpace)
                {
                    if (tr.GetObject(eid, OpenMode.ForRead) is not BlockReference br) continue;
                    var defn = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    if (defn.Name.Equals(req.BlockName, StringComparison.OrdinalIgnoreCase))
                    {
                        blkRef = tr.GetObject(eid, OpenMode.ForWrite) as BlockReference;
                        break;
                    }
                }
            }

            if (blkRef == null)
                throw new InvalidOperationException(
                    $"Block reference not found (handle={req.BlockHandle ?? "—"}, name={req.BlockName ?? "—"}) in layout '{sheetName}'.");

            // The name is read from the definition after either lookup, so it is reported however
            // the reference was found.
            var blockName = ((BlockTableRecord)tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead)).Name;

            // Update rotation if provided
            if (req.Rotation.HasValue)
            {
                // Degrees become radians, e.g. 90 gives π/2. The matrix uses the difference from
                // the current rotation, so it is built before Rotation changes. A block at 30° set
                // to 90° therefore turns its attributes 60° about the insertion point, around the
                // block's normal. Attribute references are separate entities, so setting the
                // block's Rotation alone would leave them where they were.
                var newRotation = req.Rotation.Value * Math.PI / 180.0;
                var rotate = Matrix3d.Rotation(newRotation - blkRef.Rotation, blkRef.Normal, blkRef.Position);
                blkRef.Rotation = newRotation;
                foreach (ObjectId aid in blkRef.AttributeCollection)
                    ((AttributeReference)tr.GetObject(aid, OpenMode.ForWrite)).TransformBy(rotate);
            }

            int attributesUpdated = 0;
            bool attributesCreated = false;
            if (req.Attributes != null)
            {
                var existing = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                // Pass 1: update attributes that already exist on this block reference
                foreach (ObjectId aid in blkRef.AttributeCollection)
                {
                    var attRef = (AttributeReference)tr.GetObject(aid, OpenMode.ForWrite);
                    existing.Add(attRef.Tag);
                    // The tag is tried as written, then upper-cased, so tag "Title" picks up a key
                    // "Title" or "TITLE". Tags with no value in the request keep their text.
                    var val = req.Attributes[attRef.Tag]?.ToString()
                              ?? req.Attributes[attRef.Tag.ToUpperInvariant()]?.ToString();
                    if (val != null)
                    {
                        attRef.TextString = val;
                        attributesUpdated++;
                    }
                }

                // Pass 2: the reference has no attributes yet — create them from the block definition,
                // taking placement and text from the source block's attributes where a tag matches.
                if (existing.Count == 0)
                {
                    blkRef = tr.GetObject(blkRef.ObjectId, OpenMode.ForWrite) as BlockReference;

                    var sourceAttributes = new System.Collections.Generic.Dictionary<string, AttributeReference>(System.StringComparer.OrdinalIgnoreCase);
                    var sourceToTarget = Matrix3d.Identity;
                    // Without a usable source handle, sourceAttributes stays empty and every
                    // attribute is built from the definition alone.
                    if (!string.IsNullOrWhiteSpace(req.SourceBlockHandle))
                    {
                        var sourceHandle = new Handle(Convert.ToInt64(req.SourceBlockHandle.Trim(), 16));
                        if (db.TryGetObjectId(sourceHandle, out var sourceId) && !sourceId.IsNull)
                        {
                            if (tr.GetObject(sourceId, OpenMode.ForRead) is BlockReference sourceRef)
                            {
                                // Maps a point from the source's placement to the target's. With
                                // both unrotated at unit scale, a source at (100,0) and a target
                                // at (300,50), a source attribute at (105,2) lands at (305,52).
                                sourceToTarget = blkRef.BlockTransform * sourceRef.BlockTransform.Inverse();
                                foreach (ObjectId sid in sourceRef.AttributeCollection)
                                {
                                    var sourceAttRef = (AttributeReference)tr.GetObject(sid, OpenMode.ForRead);
                                    // A later attribute with the same tag replaces the earlier
                                    // one.
                                    sourceAttributes[sourceAttRef.Tag] = sourceAttRef;
                                }
                            }
                        }
                    }

                    foreach (ObjectId aid in (BlockTableRecord)tr.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead))
                    {
                        var attDef = tr.GetObject(aid, OpenMode.ForRead) as AttributeDefinition;
                        // Constant definitions are skipped, so those attributes are never
                        // created.
                        if (attDef == null || attDef.Constant) continue;

                        var attRef = new AttributeReference();
                        if (sourceAttributes.TryGetValue(attDef.Tag, out var template))
                        {
                            // SetAttributeFromBlock first takes the definition's tag, style and
                            // default placement. The template then overrides position, text and
                            // text formatting.
                            attRef.SetAttributeFromBlock(attDef, blkRef.BlockTransform);
                            attRef.Position = template.Position.TransformBy(sourceToTarget);
                            attRef.TextString = template.TextString;
                            attRef.Height = template.Height;
                            attRef.Rotation = template.Rotation;
                            attRef.WidthFactor = template.WidthFactor;
                            attRef.HorizontalMode = template.HorizontalMode;
                            attRef.VerticalMode = template.VerticalMode;
                            // For left-baseline text only Position places the text, so the
                            // alignment point is copied only for other justifications.
                            if (template.HorizontalMode != TextHorizontalMode.TextLeft || template.VerticalMode != TextVerticalMode.TextBase)
                                attRef.AlignmentPoint = template.AlignmentPoint.TransformBy(sourceToTarget);
                        }
                        else
                        {
                            attRef.SetAttributeFromBlock(attDef, blkRef.BlockTransform);
                        }

                        // A request value overrides the template's or the definition's text, and
                        // only such values are counted in attributesUpdated.
                        var val = req.Attributes[attDef.Tag]?.ToString()
                                  ?? req.Attributes[attDef.Tag.ToUpperInvariant()]?.ToString();
                        if (val != null)
                        {
                            attRef.TextString = val;
                            attributesUpdated++;
                        }

                        // The attribute is appended to the reference before it is added to the
                        // transaction, so it already has its owner when registered.
                        blkRef.AttributeCollection.AppendAttribute(attRef);
                        tr.AddNewlyCreatedDBObject(attRef, add: true);
                    }
                    // Set even when the definition has no non-constant attributes, so
                    // attributesCreated can be true with nothing added.
                    attributesCreated = true;
                }
            }

            // blockHandle is the hex text from Handle.ToString, the same form that is parsed as
            // BlockHandle on input.
            return JsonConvert.SerializeObject(new
            {
                success           = true,
                action            = "update_block_attributes",
                sheetName         = sheetName,
                blockHandle       = blkRef.Handle.ToString(),
                blockName         = blockName,
                attributesUpdated = attributesUpdated,
                rotationChanged   = req.Rotation.HasValue,
                attributesCreated = attributesCreated
            });
        }
    }
}
