/*
 * Gets Navisworks' active document, treating a null or cleared document as none open; Active
 * throws where TryGetActive returns false.
 */
using System;
using Autodesk.Navisworks.Api;

namespace NavisworksBridge
{
    internal static class DocumentAccess
    {
        public static Document Active()
        {
            if (!TryGetActive(out var document))
            {
                throw new InvalidOperationException("No Navisworks document is open.");
            }
            return document;
        }

        public static bool TryGetActive(out Document document)
        {
            document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Casting to object makes this a plain reference null check, skipping any equality
            // operator Document may define.
            return (object)document != null && !document.IsClear;
        }
    }
}
