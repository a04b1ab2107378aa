/*
 * Applies or clears a colour override in the active view for the elements of TargetGroup that can
 * be found in the active document. CollectElementIds decides which stored entries belong to this
 * document, and BuildOverrideSettings turns the group's hex colour into a solid-fill override. All
 * view changes happen inside one transaction. Done then reports the number of elements changed and
 * the number of non-linked entries in the group. Any exception ends up in Execute's catch and is
 * shown as a notification.
 */
using System.IO;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.UI;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.IssueRecord.Services.Handlers;

/// <summary>
/// ExternalEvent handler for overriding element colors.
/// </summary>
public class OverrideColorHandler : IExternalEventHandler
{
    public IssueGroup? TargetGroup { get; set; }
    public bool Clear { get; set; }

    public void Execute(UIApplication app)
    {
        try
        {
            HandleOverrideColor(app);
        }
        catch (Exception ex)
        {
            try { Msg.Notify(Lang.T(HandlerStrings.OverrideError + ex.Message, HandlerStrings.OverrideErrorEn + ex.Message), Lang.T(HandlerCommon.T_Error, HandlerCommon.T_ErrorEn)); } catch { }
        }
    }

    private void HandleOverrideColor(UIApplication uiApp)
    {
        if (TargetGroup == null) return;
        var uiDoc = uiApp.ActiveUIDocument;
        if (uiDoc == null) return;
        var doc = uiDoc.Document;
        var activeView = uiDoc.ActiveView; // actual active view

        // Collect target ElementIds from the group and count the group's
        // non-linked elements.
        var elementIds = CollectElementIds(doc, TargetGroup);
        // Counts non-linked entries whether or not they resolve, so Done can report a ratio: for
        // example, 3 applied out of 5 recorded gives Done(3, 5).
        int totalMatching = TargetGroup.Elements != null
            ? TargetGroup.Elements.Count(e => !e.IsLinked)
            : 0;

        if (elementIds.Count == 0)
        {
            // None of the elements could be restored in the active document.
            if (totalMatching > 0)
            {
                // The first non-linked entry serves as the example for the hint. If its id does
                // not exist here, the group probably comes from another file. If the id exists, it
                // was rejected by the path or category check.
                QUANOVIO.IssueRecord.Models.IssueElement ex = TargetGroup.Elements.First(e => !e.IsLinked);
                string hint = doc.GetElement(ElementIdHelper.Create(ex.ElementId)) == null
                    ? Lang.T(HandlerStrings.Ov_NotInLoadedDoc, HandlerStrings.Ov_NotInLoadedDocEn)
                    : Lang.T(HandlerStrings.Ov_TypeMismatch, HandlerStrings.Ov_TypeMismatchEn);
                Msg.Notify(
                    Lang.T(HandlerStrings.Ov_DocMismatch + TargetGroup.Name + HandlerStrings.Ov_DocMismatch2 + totalMatching + HandlerStrings.Ov_DocMismatch3 + hint + HandlerStrings.Ov_DocMismatch4 + ex.RevitFileName + HandlerStrings.Ov_DocMismatch5 + ex.ElementId,
                           HandlerStrings.Ov_DocMismatchEn + totalMatching + HandlerStrings.Ov_DocMismatchEn2 + TargetGroup.Name + HandlerStrings.Ov_DocMismatchEn3 + hint + HandlerStrings.Ov_DocMismatchEn4 + ex.RevitFileName + HandlerStrings.Ov_DocMismatch5 + ex.ElementId),
                    Lang.T(HandlerCommon.T_Error, HandlerCommon.T_ErrorEn));
            }
            Done?.Invoke(0, totalMatching);
            return;
        }

        // Clear writes a default OverrideGraphicSettings, which removes any earlier override on
        // these elements in the active view. On failure the transaction is rolled back and the
        // exception rethrown to Execute.
        using (var trans = new Transaction(doc, Clear
            ? HandlerStrings.OverrideClear
            : HandlerStrings.OverrideApply))
        {
            trans.Start();
            try
            {
                var ogs = Clear
                    ? new OverrideGraphicSettings()
                    : BuildOverrideSettings(doc, TargetGroup.ColorHex);

                foreach (var eid in elementIds)
                    activeView.SetElementOverrides(eid, ogs);
                TxCheck.CommitOrThrow(trans);
            }
            catch { TxCheck.RollBackIfOpen(trans); throw; }
        }

        // A failed refresh is ignored because the overrides are already committed.
        try { uiDoc.RefreshActiveView(); } catch { }
        Done?.Invoke(elementIds.Count, totalMatching);
    }

    public Action<int, int>? Done { get; set; }

    /// <summary>
    /// An entry is accepted when its id resolves in this document and either the path or file name
    /// matches, or the category fallback below applies. Example: stored "C:\Proj\A.rvt" against
    /// open "c:\proj\a.rvt" matches by lower-cased path.
    /// </summary>
    private static List<ElementId> CollectElementIds(Document doc, IssueGroup group)
    {
        var result = new List<ElementId>();
        string docPath = doc.IsDetached ? string.Empty : doc.PathName.ToLowerInvariant();

        foreach (var ie in group.Elements)
        {
            bool pathMatch = ie.RevitFilePath.ToLowerInvariant() == docPath
                || string.Equals(ie.RevitFileName, System.IO.Path.GetFileName(doc.PathName), StringComparison.OrdinalIgnoreCase);

            var eid = ElementIdHelper.Create(ie.ElementId);
            var el = doc.GetElement(eid);

            // Fallback for entries stored with no path: accept them when the id resolves here and
            // the element's category name matches the stored one exactly, case included.
            if (!pathMatch && string.IsNullOrEmpty(ie.RevitFilePath) && el != null
                && el.Category != null && string.Equals(el.Category.Name, ie.Category, StringComparison.Ordinal))
            {
                pathMatch = true;
            }

            if (pathMatch && el != null)
                result.Add(eid);
        }
        return result;
    }

    /// <summary>
    /// Build OverrideGraphicSettings for a hex color
    /// </summary>
    internal static OverrideGraphicSettings BuildOverrideSettings(Document doc, string hexColor)
    {
        var color = HexToColor(hexColor);
        var ogs = new OverrideGraphicSettings();

        // Solid fill pattern for surface and cut
        var solidPattern = new FilteredElementCollector(doc)
            .OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>()
            .FirstOrDefault(p => p.GetFillPattern().IsSolidFill);

        if (solidPattern != null)
        {
            ogs.SetSurfaceForegroundPatternId(solidPattern.Id);
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetCutForegroundPatternId(solidPattern.Id);
            ogs.SetCutForegroundPatternColor(color);
        }
        else
        {
            // Fallback: color only
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetCutForegroundPatternColor(color);
        }

        // Transparency 0 = opaque
        ogs.SetSurfaceTransparency(0);

        return ogs;
    }

    /// <summary>
    /// Six hex digits after an optional leading '#' are read as RGB, so "#FF8000" gives (255, 128,
    /// 0). Any other length returns the fixed fallback colour. A six-character string containing
    /// non-hex characters makes Convert.ToByte throw.
    /// </summary>
    private static Autodesk.Revit.DB.Color HexToColor(string hex)
    {
        hex = hex.TrimStart('#');
        if (hex.Length == 6)
        {
            byte r = Convert.ToByte(hex.Substring(0, 2), 16);
            byte g = Convert.ToByte(hex.Substring(2, 2), 16);
            byte b = Convert.ToByte(hex.Substring(4, 2), 16);
            return new Autodesk.Revit.DB.Color(r, g, b);
        }
        return new Autodesk.Revit.DB.Color(255, 107, 53); // fallback orange
    }

    public string GetName() => HandlerStrings.OverrideName;
}
