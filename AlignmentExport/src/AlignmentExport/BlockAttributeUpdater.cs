/*
 * Locates one block reference, writes request values into its attributes, and can set its
 * rotation, all inside the caller's open transaction. The caller must commit the transaction for
 * the changes to persist. The reference is found by hexadecimal handle first, then by the first
 * block in the named layout whose definition name matches. If the reference has no attributes at
 * all, they are created from the block definition. Placement is copied from a source block's
 * attributes matched by tag when a source handle is given. A JSON result reports the handle, the
 * block name, how many values were written, and whether rotation was set or attributes were
 * created.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace AlignmentExport
{
    internal static class BlockAttributeUpdater
    {
        public static string UpdateBlockAttributes(Transaction tr, Database db, PipeRequest request)
        {
            string layoutName = request.SheetName?.Trim();
            DBDictionary layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            // A missing layout throws rather than returning JSON, so the caller must handle the
            // exception.
            if (!layouts.Contains(layoutName))
            {
                throw new InvalidOperationException("Layout '" + layoutName + "' not found.");
            }
            Layout layout = (Layout)tr.GetObject(layouts.GetAt(layoutName), OpenMode.ForRead);
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
            BlockReference blockRef = null;

            if (!string.IsNullOrWhiteSpace(request.BlockHandle))
            {
                // The handle text is parsed as hexadecimal, so "1A3" becomes 419, and text that is
                // not hex throws a FormatException. The lookup covers the whole database and is
                // not checked against the layout. A handle naming anything other than a block
                // reference leaves blockRef null, so the name search is tried.
                Handle handle = new Handle(Convert.ToInt64(request.BlockHandle.Trim(), 16));
                if (db.TryGetObjectId(handle, out ObjectId handleId) && !handleId.IsNull)
                {
                    blockRef = tr.GetObject(handleId, OpenMode.ForWrite) as BlockReference;
                }
            }
            if (blockRef == null && !string.IsNullOrWhiteSpace(request.BlockName))
            {
                // Only the layout's own space is scanned, and the first reference whose definition
                // name matches, ignoring case, wins. Each candidate is opened for read and only
                // the match is reopened for write.
                foreach (ObjectId entityId in space)
                {
                    BlockReference candidate = tr.GetObject(entityId, OpenMode.ForRead) as BlockReference;
                    if (candidate != null && ((BlockTableRecord)tr.GetObject(candidate.BlockTableRecord, OpenMode.ForRead)).Name.Equals(request.BlockName, StringComparison.OrdinalIgnoreCase))
                    {
                        blockRef = tr.GetObject(entityId, OpenMode.ForWrite) as BlockReference;
                        break;
                    }
                }
            }
            if (blockRef == null)
            {
                throw new InvalidOperationException($"Block reference not found (handle={request.BlockHandle ?? "—"}, name={request.BlockName ?? "—"}) in layout '{layoutName}'.");
            }

            string blockName = ((BlockTableRecord)tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead)).Name;
            if (request.Rotation.HasValue)
            {
                // Rotation arrives in degrees and is stored in radians, so 90 becomes about
                // 1.5708.
                blockRef.Rotation = request.Rotation.Value * Math.PI / 180.0;
            }

            int updatedCount = 0;
            bool attributesCreated = false;
            // With no Attributes in the request, nothing is written or created and the count stays
            // 0.
            if (request.Attributes != null)
            {
                HashSet<string> existingTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ObjectId attId in blockRef.AttributeCollection)
                {
                    AttributeReference attRef = (AttributeReference)tr.GetObject(attId, OpenMode.ForWrite);
                    existingTags.Add(attRef.Tag);
                    string value = GetAttributeValue(request, attRef.Tag);
                    // A tag with no supplied value keeps its current text and is not counted.
                    if (value != null)
                    {
                        attRef.TextString = value;
                        updatedCount++;
                    }
                }

                // Attributes are created only when the reference has none. A reference with some
                // attributes never gains the missing ones.
                if (existingTags.Count == 0)
                {
                    blockRef = tr.GetObject(blockRef.ObjectId, OpenMode.ForWrite) as BlockReference;
                    Dictionary<string, AttributeReference> sourceAttributes = new Dictionary<string, AttributeReference>(StringComparer.OrdinalIgnoreCase);
                    // The source block is optional. Its attributes are keyed by tag ignoring case,
                    // so for repeated tags the last one read is kept.
                    if (!string.IsNullOrWhiteSpace(request.SourceBlockHandle))
                    {
                        Handle sourceHandle = new Handle(Convert.ToInt64(request.SourceBlockHandle.Trim(), 16));
                        if (db.TryGetObjectId(sourceHandle, out ObjectId sourceId) && !sourceId.IsNull)
                        {
                            BlockReference sourceBlock = tr.GetObject(sourceId, OpenMode.ForRead) as BlockReference;
                            if (sourceBlock != null)
                            {
                                foreach (ObjectId sourceAttId in sourceBlock.AttributeCollection)
                                {
                                    AttributeReference sourceAtt = (AttributeReference)tr.GetObject(sourceAttId, OpenMode.ForRead);
                                    sourceAttributes[sourceAtt.Tag] = sourceAtt;
                                }
                            }
                        }
                    }

                    foreach (ObjectId defId in (BlockTableRecord)tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead))
                    {
                        AttributeDefinition attDef = tr.GetObject(defId, OpenMode.ForRead) as AttributeDefinition;
                        // Constant definitions are skipped, so the created set can be smaller
                        // than the definition's full attribute list.
                        if (attDef == null || attDef.Constant)
                        {
                            continue;
                        }
                        AttributeReference newAtt = new AttributeReference();
                        // SetAttributeFromBlock sets the definition's defaults first, then the
                        // template's position, text, size, rotation, width and justification
                        // override them.
                        if (sourceAttributes.TryGetValue(attDef.Tag, out AttributeReference template))
                        {
                            newAtt.SetAttributeFromBlock(attDef, blockRef.BlockTransform);
                            newAtt.Position = template.Position;
                            newAtt.TextString = template.TextString;
                            newAtt.Height = template.Height;
                            newAtt.Rotation = template.Rotation;
                            newAtt.WidthFactor = template.WidthFactor;
                            newAtt.HorizontalMode = template.HorizontalMode;
                            newAtt.VerticalMode = template.VerticalMode;
                            // AlignmentPoint is copied only for justifications other than
                            // left/baseline, which are placed by Position alone.
                            if (template.HorizontalMode != TextHorizontalMode.TextLeft || template.VerticalMode != TextVerticalMode.TextBase)
                            {
                                newAtt.AlignmentPoint = template.AlignmentPoint;
                            }
                        }
                        else
                        {
                            newAtt.SetAttributeFromBlock(attDef, blockRef.BlockTransform);
                        }
                        // A value from the request overrides any text copied from the template,
                        // and only these values add to updatedCount.
                        string value = GetAttributeValue(request, attDef.Tag);
                        if (value != null)
                        {
                            newAtt.TextString = value;
                            updatedCount++;
                        }
                        // The new attribute is appended to the reference before it is registered
                        // with the transaction, so it commits or rolls back with everything else.
                        blockRef.AttributeCollection.AppendAttribute(newAtt);
                        tr.AddNewlyCreatedDBObject(newAtt, true);
                    }
                    attributesCreated = true;
                }
            }

            return JsonConvert.SerializeObject(new BlockAttributeResult<bool, string, string, string, string, int, bool, bool>(true, "update_block_attributes", layoutName, blockRef.Handle.ToString(), blockName, updatedCount, request.Rotation.HasValue, attributesCreated));
        }

        /// <summary>
        /// The value is looked up by the tag as stored, then by its upper-case form. A null from
        /// both means the attribute is left unchanged.
        /// </summary>
        private static string GetAttributeValue(PipeRequest request, string tag)
        {
            return ((object)request.Attributes[tag])?.ToString() ?? ((object)request.Attributes[tag.ToUpperInvariant()])?.ToString();
        }
    }
}
