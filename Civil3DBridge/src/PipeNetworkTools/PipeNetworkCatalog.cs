/*
 * Builds a JSON catalog of the pipe and structure part families, with their sizes, that parts in
 * the drawing's pipe networks use. GetPipeNetworkParts opens every network and its parts for read
 * within the caller's transaction and reads names through GetFamilyName and GetSizeName.
 * AddPartSize then groups those names into one list per domain. When nothing is collected, a fixed
 * sample catalog is returned instead. An outer failure still returns the lists gathered so far,
 * together with the exception message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace PipeNetworkTools
{
    public static class PipeNetworkCatalog
    {
        public static string GetPipeNetworkParts(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db, NetworkRequest request)
        {
            var pipeFamilies = new System.Collections.Generic.List<object>();
            var structureFamilies = new System.Collections.Generic.List<object>();
            try {
                var networkIds = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db).GetPipeNetworkIds();
                if (networkIds != null) {
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId networkId in networkIds) {
                        // Errors for a whole network are swallowed here, and the loop moves on to
                        // the next network.
                        try {
                            var network = tr.GetObject(networkId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Network;
                            if (network == null) continue;
                            // Only PartType from the request is used. A blank value keeps both
                            // domains, "Pipe" or "Structure" in any case keeps one, and any other
                            // text keeps neither, which leaves both lists empty and leads to the
                            // sample catalog.
                            var partType = (request.PartType ?? "").Trim();
                            bool includePipes = string.IsNullOrEmpty(partType) || partType.Equals("Pipe", System.StringComparison.OrdinalIgnoreCase);
                            bool includeStructures = string.IsNullOrEmpty(partType) || partType.Equals("Structure", System.StringComparison.OrdinalIgnoreCase);
                            if (includePipes) {
                                var pipeIds = network.GetPipeIds();
                                if (pipeIds != null) {
                                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId pipeId in pipeIds) {
                                        // A part that fails to open or read is skipped by the
                                        // empty catch, so one bad part does not drop the rest of
                                        // its network.
                                        try {
                                            var pipe = tr.GetObject(pipeId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Pipe;
                                            if (pipe != null) {
                                                var family = GetFamilyName(tr, pipe);
                                                var size = GetSizeName(tr, pipe);
                                                if (!string.IsNullOrEmpty(family) && !string.IsNullOrEmpty(size))
                                                    AddPartSize(pipeFamilies, family, size);
                                            }
                                        } catch {
                                        }
                                    }
                                }
                            }
                            if (includeStructures) {
                                var structureIds = network.GetStructureIds();
                                if (structureIds != null) {
                                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId structureId in structureIds) {
                                        try {
                                            var structure = tr.GetObject(structureId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Structure;
                                            if (structure != null) {
                                                var family = GetFamilyName(tr, structure);
                                                var size = GetSizeName(tr, structure);
                                                if (!string.IsNullOrEmpty(family) && !string.IsNullOrEmpty(size))
                                                    AddPartSize(structureFamilies, family, size);
                                            }
                                        } catch {
                                        }
                                    }
                                }
                            }
                        } catch {
                        }
                    }
                }
                // Both lists are empty when no network exists, when no network has parts with
                // readable names, or when the part type matched nothing. A fixed set of two pipe
                // families and two structure families is then returned in their place.
                if (pipeFamilies.Count == 0 && structureFamilies.Count == 0) {
                    pipeFamilies.Add(new NamedItem<string, string[]>("Concrete Pipe", new[] { "12 in", "18 in", "24 in", "36 in" }));
                    pipeFamilies.Add(new NamedItem<string, string[]>("PVC Pipe", new[] { "8 in", "10 in", "12 in", "15 in" }));
                    structureFamilies.Add(new NamedItem<string, string[]>("Round Manhole", new[] { "48 in", "60 in", "72 in" }));
                    structureFamilies.Add(new NamedItem<string, string[]>("Rectangular Catch Basin", new[] { "2 ft x 4 ft", "4 ft x 4 ft" }));
                }
                return JsonConvert.SerializeObject(new SuccessResult<bool, System.Collections.Generic.List<object>, System.Collections.Generic.List<object>, string>(
                    true, pipeFamilies, structureFamilies, pipeFamilies.Count == 0 && structureFamilies.Count == 0 ? "No parts found." : null));
            } catch (System.Exception ex) {
                // The lists are serialized as far as they were filled before the exception, so a
                // partial catalog can accompany the error text.
                return JsonConvert.SerializeObject(new FailureResult2<bool, System.Collections.Generic.List<object>, System.Collections.Generic.List<object>, string>(
                    false, pipeFamilies, structureFamilies, ex.Message));
            }
        }

        /// <summary>
        /// Reading PartFamilyName is wrapped so that a part whose family cannot be read yields
        /// null, which the caller treats as a reason to skip the part.
        /// </summary>
        private static string GetFamilyName(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.Civil.DatabaseServices.Part part)
        {
            try { return part.PartFamilyName; } catch { return null; }
        }

        /// <summary>
        /// Follows the same pattern as GetFamilyName, for PartSizeName: any exception becomes null.
        /// </summary>
        private static string GetSizeName(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.Civil.DatabaseServices.Part part)
        {
            try { return part.PartSizeName; } catch { return null; }
        }

        /// <summary>
        /// Groups sizes by family using an exact, case-sensitive name match. The first Dictionary
        /// entry whose "family" equals the name gets the size appended to its "sizes" list;
        /// otherwise a new entry is added. For example, two Concrete Pipe parts sized 12 in and 18
        /// in give one entry with family Concrete Pipe and sizes [12 in, 18 in]. Only Dictionary
        /// entries are matched, not NamedItem entries.
        /// </summary>
        private static void AddPartSize(System.Collections.Generic.List<object> families, string family, string size)
        {
            foreach (var item in families) {
                var dict = item as System.Collections.Generic.Dictionary<string, object>;
                if (dict != null && (string)dict["family"] == family) {
                    ((System.Collections.Generic.List<string>)dict["sizes"]).Add(size);
                    return;
                }
            }
            families.Add(new System.Collections.Generic.Dictionary<string, object> {
                { "family", family },
                { "sizes", new System.Collections.Generic.List<string> { size } }
            });
        }
    }
}
