/*
 * Finds pipe networks and parts-list entries in a Civil 3D document, opening every object
 * read-only through the caller's transaction. Network names match case-insensitively, and the
 * first match is returned. Part lookups never throw: any failure or miss gives ObjectId.Null, so
 * callers must check the result. A family id from FindPartIdInDomain can be passed to
 * GetPartIdFromFamily to get a size id.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Civil3DBridge;

/// <summary>
/// Shared lookup primitives for pipe networks and parts-list
/// catalogs.
/// </summary>
internal static class CivilLookup
{
    public static Network FindNetworkByName(Transaction transaction, CivilDocument civilDoc, string networkName)
    {
        var networkIds = civilDoc.GetPipeNetworkIds();
        // A null id collection is treated like no match and returns null.
        if (networkIds == null)
        {
            return null;
        }

        foreach (ObjectId networkId in networkIds)
        {
            // Collection order decides which network wins when several share a name under
            // case-insensitive comparison.
            if (transaction.GetObject(networkId, OpenMode.ForRead) is Network network &&
                string.Equals(network.Name, networkName, System.StringComparison.OrdinalIgnoreCase))
            {
                return network;
            }
        }

        return null;
    }

    public static ObjectId FindPartIdInDomain(
        Transaction transaction,
        CivilDocument civilDoc,
        string partFamilyName,
        DomainType domain)
    {
        try
        {
            var catalogs = civilDoc.Styles.PartsListSet;
            if (catalogs == null)
            {
                return ObjectId.Null;
            }

            foreach (ObjectId listId in catalogs)
            {
                if (transaction.GetObject(listId, OpenMode.ForRead) is not PartsList list)
                {
                    continue;
                }

                ObjectId familyId;
                try
                {
                    // An exception from the indexer only skips this parts list; the search goes on
                    // to the next one.
                    familyId = list[partFamilyName];
                }
                catch
                {
                    continue;
                }

                if (!familyId.IsValid)
                {
                    continue;
                }

                if (transaction.GetObject(familyId, OpenMode.ForRead) is not PartFamily family)
                {
                    continue;
                }

                // A same-named family in another domain is skipped, so a later parts list can
                // still supply a match.
                if (family.Domain == domain)
                {
                    return familyId;
                }
            }
        }
        catch
        {
            // ignored
        }

        // Both a failed catalog walk and no match end here.
        return ObjectId.Null;
    }

    public static ObjectId GetPartIdFromFamily(
        Transaction transaction,
        ObjectId partFamilyId,
        string partSizeName)
    {
        if (!partFamilyId.IsValid)
        {
            return ObjectId.Null;
        }

        try
        {
            if (transaction.GetObject(partFamilyId, OpenMode.ForRead) is not PartFamily family)
            {
                return ObjectId.Null;
            }

            // A missing size name that throws is turned into ObjectId.Null below.
            return family[partSizeName];
        }
        catch
        {
            return ObjectId.Null;
        }
    }
}
