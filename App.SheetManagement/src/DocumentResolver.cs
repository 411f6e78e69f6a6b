/*
 * Picks the project document for sheet work: the active document unless it is a family, otherwise
 * the first open non-family document. The UI variant wraps that fallback document in a new
 * UIDocument.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Document = Autodesk.Revit.DB.Document;

namespace App.SheetManagement;

internal static class DocumentResolver
{
    public static Document? FindTargetDocument(UIApplication uiApp)
    {
        var activeDocument = uiApp.ActiveUIDocument?.Document;
        // This matches only a non-null, non-family document, so null or family documents fall
        // through to the scan.
        if (activeDocument is { IsFamilyDocument: false })
            return activeDocument;

        return uiApp.Application.Documents.Cast<Document>()
            .FirstOrDefault(document => !document.IsFamilyDocument);
    }

    public static (UIDocument? UIDoc, Document? Doc) FindTargetUIDocument(UIApplication uiApp)
    {
        var uiDocument = uiApp.ActiveUIDocument;
        var document = uiDocument?.Document;
        if (document is null or { IsFamilyDocument: true })
        {
            document = FindTargetDocument(uiApp);
            // This is null when no non-family document is open, so both tuple parts come back null
            // together.
            uiDocument = document != null ? new UIDocument(document) : null;
        }
        return (uiDocument, document);
    }
}
