/*
 * Looks up Civil 3D pipe-network objects inside the caller's open transaction: a network by name,
 * a part family of a given domain across the document's parts lists, and a size within that
 * family. Each lookup returns null or ObjectId.Null when nothing matches or the API throws, so
 * callers test the result instead of catching.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    internal static class PipeNetworkHelper
    {
        public static Network FindNetwork(Transaction tr, CivilDocument civilDoc, string name)
        {
            var ids = civilDoc.GetPipeNetworkIds();
            if (ids == null) return null;
            foreach (ObjectId id in ids)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Network net)) continue;
                // The name match ignores case, and the first matching network wins.
                if (string.Equals(net.Name, name, StringComparison.OrdinalIgnoreCase))
                    return net;
            }
            return null;
        }

        public static ObjectId FindPartFamily(Transaction tr, CivilDocument civilDoc, string familyName, DomainType domain)
        {
            try
            {
                var plSet = civilDoc.Styles.PartsListSet;
                if (plSet == null) return ObjectId.Null;
                foreach (ObjectId listId in plSet)
                {
                    if (!(tr.GetObject(listId, OpenMode.ForRead) is PartsList list)) continue;
                    ObjectId famId;
                    try { famId = list[familyName]; } catch { continue; } // throws if name not present in this list
                    // A family with this name but another domain does not end the search; the next
                    // list is tried.
                    if (famId.IsValid && tr.GetObject(famId, OpenMode.ForRead) is PartFamily fam && fam.Domain == domain)
                        return famId;
                }
            }
            catch { }
            return ObjectId.Null;
        }

        public static ObjectId FindPartSize(Transaction tr, ObjectId familyId, string sizeName)
        {
            // Lets ObjectId.Null from a failed FindPartFamily pass straight through.
            if (!familyId.IsValid) return ObjectId.Null;
            try
            {
                if (!(tr.GetObject(familyId, OpenMode.ForRead) is PartFamily fam)) return ObjectId.Null;
                // An unknown size name throws here and ends as ObjectId.Null below.
                return fam[sizeName];
            }
            catch { }
            return ObjectId.Null;
        }
    }
}
