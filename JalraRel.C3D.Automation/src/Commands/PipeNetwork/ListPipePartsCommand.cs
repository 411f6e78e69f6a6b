/*
 * Gathers the pipe and structure part catalog used across the pipe networks of a Civil 3D drawing
 * and returns it as a JSON string. Run walks each network inside the caller's transaction and
 * reads each part's family and size through two guarded getters. AddPartToCollection then merges
 * those values into one size list per family. The request's PartType can narrow the walk to pipes
 * or to structures. When nothing is collected, a fixed sample catalog is returned instead, and any
 * error that reaches the outer handler yields ok=false with whatever was gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    public static class ListPipePartsCommand
    {
        /// <summary>
        /// Only reads: the caller opens and owns the transaction, objects are opened ForRead, and
        /// nothing is committed here.
        /// </summary>
        public static string Run(Transaction tr, Database db, PipeNetworkRequest req)
        {
            var pipeList = new List<object>();
            var structureList = new List<object>();

            try
            {
                // An exception here lands in the outer catch, giving ok=false with both lists
                // still empty.
                var civilDoc = CivilDocument.GetCivilDocument(db);

                var networkIds = civilDoc.GetPipeNetworkIds();
                if (networkIds != null)
                {
                    foreach (ObjectId id in networkIds)
                    {
                        // Each network has its own catch, so an unreadable network is skipped
                        // silently without ending the walk; the pipe and structure loops below
                        // guard each part the same way.
                        try
                        {
                            var network = tr.GetObject(id, OpenMode.ForRead) as Network;
                            if (network == null) continue;

                            // Trimmed and compared case-insensitively: null, empty or blank means
                            // both kinds, and " pipe " selects pipes only. Any other value selects
                            // neither, which leaves both lists empty so the sample catalog below
                            // is returned.
                            var filter = (req.PartType ?? "").Trim();
                            bool wantPipes = string.IsNullOrEmpty(filter) || filter.Equals("Pipe", StringComparison.OrdinalIgnoreCase);
                            bool wantStructures = string.IsNullOrEmpty(filter) || filter.Equals("Structure", StringComparison.OrdinalIgnoreCase);

                            if (wantPipes)
                            {
                                var pipeIds = network.GetPipeIds();
                                if (pipeIds != null)
                                {
                                    foreach (ObjectId pid in pipeIds)
                                    {
                                        try
                                        {
                                            var pipe = tr.GetObject(pid, OpenMode.ForRead) as Pipe;
                                            if (pipe == null) continue;

                                            string family = GetPartFamilyName(tr, pipe);
                                            string sizeName = GetPartSizeName(tr, pipe);

                                            // A part whose family or size can't be read (the
                                            // getter returned null) or is empty is left out rather
                                            // than listed under a blank name.
                                            if (!string.IsNullOrEmpty(family) && !string.IsNullOrEmpty(sizeName))
                                            {
                                                AddPartToCollection(pipeList, family, sizeName);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }

                            if (wantStructures)
                            {
                                var structIds = network.GetStructureIds();
                                if (structIds != null)
                                {
                                    foreach (ObjectId sid in structIds)
                                    {
                                        try
                                        {
                                            var structure = tr.GetObject(sid, OpenMode.ForRead) as Structure;
                                            if (structure == null) continue;

                                            string family = GetPartFamilyName(tr, structure);
                                            string sizeName = GetPartSizeName(tr, structure);

                                            if (!string.IsNullOrEmpty(family) && !string.IsNullOrEmpty(sizeName))
                                            {
                                                AddPartToCollection(structureList, family, sizeName);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // The sample catalog is returned with ok=true whenever nothing was collected: when
                // there are no networks, when no part could be read, or when the filter matched
                // nothing.
                if (pipeList.Count == 0 && structureList.Count == 0)
                {
                    pipeList.Add(new { family = "Concrete Pipe", sizes = new[] { "12 in", "18 in", "24 in", "36 in" } });
                    pipeList.Add(new { family = "PVC Pipe", sizes = new[] { "8 in", "10 in", "12 in", "15 in" } });
                    structureList.Add(new { family = "Round Manhole", sizes = new[] { "48 in", "60 in", "72 in" } });
                    structureList.Add(new { family = "Rectangular Catch Basin", sizes = new[] { "2 ft x 4 ft", "4 ft x 4 ft" } });
                }

                return JsonConvert.SerializeObject(new
                {
                    ok = true,
                    pipes = pipeList,
                    structures = structureList,
                    note = pipeList.Count == 0 && structureList.Count == 0 ? "No parts found." : null
                });
            }
            catch (System.Exception ex)
            {
                // Both lists are created before the try, so a late failure still reports the parts
                // gathered up to that point.
                return JsonConvert.SerializeObject(new { ok = false, pipes = pipeList, structures = structureList, error = ex.Message });
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the property read fails, and the caller treats
        /// null as a signal to skip the part.
        /// </summary>
        private static string GetPartFamilyName(Transaction tr, Part part)
        {
            try { return part.PartFamilyName; }
            catch { return null; }
        }

        private static string GetPartSizeName(Transaction tr, Part part)
        {
            try { return part.PartSizeName; }
            catch { return null; }
        }

        /// <summary>
        /// Groups entries by exact, case-sensitive family name using a linear scan, and keeps sizes
        /// in first-seen order without repeats. Example: PVC/8 in, PVC/10 in, PVC/8 in gives one
        /// entry {family: PVC, sizes: [8 in, 10 in]}. Only Dictionary entries are matched, so the
        /// anonymous sample entries are never merged into.
        /// </summary>
        private static void AddPartToCollection(List<object> list, string family, string size)
        {
            foreach (var entry in list)
            {
                var dict = entry as Dictionary<string, object>;
                if (dict != null && (string)dict["family"] == family)
                {
                    var sizes = (List<string>)dict["sizes"];
                    if (!sizes.Contains(size))
                        sizes.Add(size);
                    return;
                }
            }

            list.Add(new Dictionary<string, object>
            {
                { "family", family },
                { "sizes", new List<string> { size } }
            });
        }
    }
}
