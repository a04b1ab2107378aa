/*
 * Selects, in the active document, the elements of TargetGroup whose stored path or file name
 * matches this document and whose id still resolves. If none qualify, an information message is
 * shown and the selection is left unchanged.
 */
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.IssueRecord.Services.Handlers;

/// <summary>
/// ExternalEvent handler for selecting elements of a group.
/// </summary>
public class SelectElementsHandler : IExternalEventHandler
{
    public IssueGroup? TargetGroup { get; set; }

    public void Execute(UIApplication app)
    {
        try
        {
            HandleSelectElements(app);
        }
        catch (Exception ex)
        {
            try { Msg.Notify(Lang.T(HandlerStrings.SelectError + ex.Message, HandlerStrings.SelectErrorEn + ex.Message), Lang.T(HandlerCommon.T_Error, HandlerCommon.T_ErrorEn)); } catch { }
        }
    }

    private void HandleSelectElements(UIApplication uiApp)
    {
        if (TargetGroup == null) return;
        var uiDoc = uiApp.ActiveUIDocument;
        if (uiDoc == null) return;
        var doc = uiDoc.Document;

        var elementIds = CollectElementIds(doc, TargetGroup);
        if (elementIds.Count == 0)
        {
            Msg.Notify(HandlerStrings.Sel_NotInSource, HandlerCommon.T_ClassName, icon: MessageBoxImage.Information);
            return;
        }

        // Replaces the current selection instead of adding to it.
        uiDoc.Selection.SetElementIds(elementIds);
    }

    /// <summary>
    /// Same path or file-name match as the colour handler, but without the category fallback, so
    /// entries stored with an empty path are selected only when this document's path is empty too.
    /// </summary>
    private static List<ElementId> CollectElementIds(Document doc, IssueGroup group)
    {
        var result = new List<ElementId>();
        string docPath = doc.IsDetached ? string.Empty : doc.PathName.ToLowerInvariant();

        foreach (var ie in group.Elements)
        {
            bool pathMatch = ie.RevitFilePath.ToLowerInvariant() == docPath
                || string.Equals(ie.RevitFileName, System.IO.Path.GetFileName(doc.PathName), StringComparison.OrdinalIgnoreCase);
            if (!pathMatch) continue;

            var eid = ElementIdHelper.Create(ie.ElementId);
            if (doc.GetElement(eid) != null)
                result.Add(eid);
        }
        return result;
    }

    public string GetName() => HandlerStrings.SelectName;
}
