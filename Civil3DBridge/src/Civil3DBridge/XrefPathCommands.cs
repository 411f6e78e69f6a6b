/*
 * Repoints external-reference blocks to new files from a list of blockName/newPath mappings and
 * reports one result per mapping. Under a document lock and a single transaction, each mapping is
 * checked against the block table and the disk. Only block records flagged as external references
 * get their PathName replaced, and their ids are collected. The transaction is committed once
 * after all mappings; only then are the collected references optionally reloaded and the view
 * regenerated, and the final message counts successful entries by reading each result's success
 * property.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using DocumentServices = Autodesk.AutoCAD.ApplicationServices;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace JalraRel.C3D.Automation.Commands
{
    internal static class XrefPathCommands
    {
        public static string FixXrefPaths(
            DocumentServices.Document doc,
            Database sourceDatabase,
            PipeRequest? payload
        )
        {
            // Failures at this stage return through Err, whose JSON has success false and no
            // action field.
            if (doc == null)
            {
                return Err("No active document.");
            }
            if (payload!.XrefMappings == null || payload.XrefMappings.Count == 0)
            {
                return Err("xrefMappings[] is required: [{ blockName, newPath }, ...].");
            }
            var entries = new List<object>();
            var repathed = new ObjectIdCollection();

            // The lock is held for the whole transaction, which modifies block table records.
            using (doc.LockDocument())
            {
                using (
                    var tr = sourceDatabase!.TransactionManager.StartTransaction()
                )
                {
                    var bt = (BlockTable)
                        tr.GetObject(sourceDatabase.BlockTableId, OpenMode.ForRead);

                    foreach (var mapping in payload.XrefMappings!)
                    {
                        // A mapping that is not a JSON object is skipped without a result entry,
                        // so it is not counted in total.
                        if (mapping is not JObject obj)
                        {
                            continue;
                        }

                        string blockName = obj["blockName"]?.Value<string>();
                        string newPath = obj["newPath"]?.Value<string>();

                        if (
                            string.IsNullOrWhiteSpace(blockName)
                            || string.IsNullOrWhiteSpace(newPath)
                        )
                        {
                            entries.Add(
                                new
                                {
                                    blockName,
                                    success = false,
                                    error = "blockName and newPath are both required.",
                                }
                            );
                            continue;
                        }

                        // The name is passed to Has as given, with no trimming.
                        if (!bt.Has(blockName))
                        {
                            entries.Add(
                                new
                                {
                                    blockName,
                                    success = false,
                                    error = "No xref/underlay block with this exact name in the drawing. Check c3d.draft.list_xrefs.",
                                }
                            );
                            continue;
                        }

                        try
                        {
                            // GetFullPath resolves a relative newPath against the process's
                            // current directory, so refs\site.dwg under C:\work becomes
                            // C:\work\refs\site.dwg. An invalid path throws and is reported by the
                            // catch below.
                            string resolvedPath = Path.GetFullPath(newPath);

                            if (!File.Exists(resolvedPath))
                            {
                                entries.Add(
                                    new
                                    {
                                        blockName,
                                        success = false,
                                        error = $"File not found: {resolvedPath}",
                                    }
                                );
                                continue;
                            }

                            var blockId = bt[blockName];
                            var record = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);

                            // Ordinary block definitions share the block table with xrefs, so this
                            // flag check keeps the command from rewriting a regular block's path.
                            if (!record.IsFromExternalReference)
                            {
                                entries.Add(
                                    new
                                    {
                                        blockName,
                                        success = false,
                                        error = "Block exists but is not an external reference (not an xref/underlay).",
                                    }
                                );
                                continue;
                            }

                            string previousPath = record.PathName;

                            // The record was opened for read; UpgradeOpen switches it to write
                            // before PathName is assigned.
                            record.UpgradeOpen();
                            record.PathName = resolvedPath;
                            // Only successfully repathed ids are collected, and these are exactly
                            // what the reload step receives.
                            repathed.Add(blockId);

                            entries.Add(
                                new
                                {
                                    blockName,
                                    success = true,
                                    previousPath,
                                    newPath = resolvedPath,
                                }
                            );
                        }
                        catch (Exception ex)
                        {
                            entries.Add(
                                new
                                {
                                    blockName,
                                    success = false,
                                    error = ex.Message,
                                }
                            );
                        }
                    }

                    // Committed once after the loop, so successful mappings persist even when
                    // other mappings failed.
                    tr.Commit();
                }
            }

            // The reload runs after the transaction has been committed.
            bool reloaded = false;
            string reloadError = null;
            // Reload defaults to true and runs only when at least one mapping succeeded.
            bool shouldReload = payload.Reload ?? true;
            if (shouldReload && repathed.Count > 0)
            {
                // A reload failure is reported without hiding the mapping results.
                try
                {
                    sourceDatabase.ReloadXrefs(repathed);
                    reloaded = true;
                }
                catch (Exception ex)
                {
                    reloadError = ex.Message;
                }
            }

            try
            {
                // Regen is attempted even when nothing was repathed or the reload failed.
                doc.Editor.Regen();
            }
            catch
            {
                // Regen is best-effort.
            }

            // Every entry is an anonymous object with a bool success property, which reflection
            // reads here. With 3 entries of which 2 succeeded, the message starts "Repathed 2/3
            // reference(s).".
            int total = entries.Count;
            var okCount = 0;

            foreach (var e in entries)
            {
                var prop = e.GetType().GetProperty("success");

                if (prop != null && (bool)prop.GetValue(e))
                {
                    okCount++;
                }
            }

            // Top-level success is true even when every mapping failed; per-mapping outcomes are
            // in results and in the repathed count.
            return JsonConvert.SerializeObject(
                new
                {
                    success = true,
                    action = "fix_xref_paths",
                    total,
                    repathed = okCount,
                    reloaded,
                    reloadError,
                    results = entries,
                    message =
                        $"Repathed {okCount}/{total} reference(s)."
                        + (reloaded ? " Reloaded." : shouldReload ? " Reload was requested but did not run (nothing to reload or it failed — see reloadError)." : " Reload skipped (reload:false)."),
                }
            );
        }

        private static string Err(string message)
        {
            return JsonConvert.SerializeObject(
                new { success = false, error = message }
            );
        }
    }
}
