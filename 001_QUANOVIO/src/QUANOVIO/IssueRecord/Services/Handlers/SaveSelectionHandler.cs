/*
 * Turns the current selection, or an interactive pick when nothing is selected, into a new
 * persisted IssueGroup. Host element ids are expanded through the shared composites service and
 * recorded with their document path, name and type. Picks inside linked models become linked
 * entries keyed by link instance and element id. The group is saved through DataPersistenceService
 * under the document's key, and GroupSaved is then raised. Callers set the Requested* values and
 * CompositeMode before raising the event.
 */
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.IssueRecord.Services.Handlers;

/// <summary>
/// ExternalEvent handler that saves the current selection as an issue group.
/// </summary>
public class SaveSelectionHandler : IExternalEventHandler
{
    public string? RequestedGroupName { get; set; }
    public string? RequestedNote { get; set; }
    /// <summary>Color hex picked by the user.</summary>
    public string? RequestedColor { get; set; } = QUANOVIO.IssueRecord.UI.PredefinedColors.GetDefault();
    public QUANOVIO.Shared.Composites.Mode CompositeMode { get; set; }

    public event Action<IssueGroup>? GroupSaved;
    /// <summary>
    /// Lets the owning window hide itself while the user picks in the model. OnRequestShow runs
    /// from the finally block whenever the hide was requested.
    /// </summary>
    public Action? OnRequestHide;
    public Action? OnRequestShow;

    public void Execute(UIApplication uiApp)
    {
        try
        {
            var uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc == null) return;

            var doc = uiDoc.Document;
            ICollection<ElementId> selectedIds = uiDoc.Selection.GetElementIds();

            var pickedLinkRefs = new List<Reference>();
            // Picking happens only when nothing is preselected. A preselection is used as is and
            // cannot include linked elements.
            if (selectedIds.Count == 0)
            {
                // If there are linked models loaded, offer link-selection via a
                // window hide + PickObject. Otherwise always direct-pick.
                bool hasLinks = false;
                // Only links with a loaded document count. An exception during the check is
                // treated as no links.
                try { hasLinks = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Any(l => l.GetLinkDocument() != null); } catch { }

                OnRequestHide?.Invoke();
                try
                {
                    if (hasLinks)
                    {
                        try
                        {
                            var refs = uiDoc.Selection.PickObjects(ObjectType.LinkedElement, Lang.T(HandlerStrings.Save_PickLinkedPrompt, HandlerStrings.Save_PickLinkedPromptEn));
                            // Keeps only references that actually point at an element inside a
                            // link.
                            if (refs != null) pickedLinkRefs.AddRange(refs.Where(r => r != null && r.LinkedElementId != ElementId.InvalidElementId));
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* ok */ }
                    }

                    // Runs when the linked pick was cancelled or returned nothing, so the user
                    // still gets a host-element pick. Cancelling this second pick aborts the whole
                    // save.
                    if (pickedLinkRefs.Count == 0)
                    {
                        try
                        {
                            // With links present, the filter rejects link instances, so a host
                            // pick cannot record a whole link as one element.
                            var filter = hasLinks ? new NonLinkSelectionFilter() : null;
                            var refs = filter != null
                                ? uiDoc.Selection.PickObjects(ObjectType.Element, filter, Lang.T(HandlerStrings.Save_PickPromptLinks, HandlerStrings.Save_PickPromptLinksEn))
                                : uiDoc.Selection.PickObjects(ObjectType.Element, Lang.T(HandlerStrings.Save_PickPrompt, HandlerStrings.Save_PickPromptEn));
                            selectedIds = refs?.Select(r => r.ElementId).ToList() ?? new List<ElementId>();
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                    }
                }
                catch (Exception ex)
                {
                    Msg.Notify(string.Format(Lang.T(HandlerStrings.Save_ErrorFmt, HandlerStrings.Save_ErrorFmtEn), ex.Message), HandlerCommon.T_ClassName, icon: MessageBoxImage.Error);
                    return;
                }
                finally { OnRequestShow?.Invoke(); }
            }

            // Stops without saving when both the host and linked selections are empty.
            if (selectedIds.Count == 0 && pickedLinkRefs.Count == 0) return;

            // Expand via the shared composites service.
            selectedIds = Shared.Composites.Expand(doc, selectedIds, CompositeMode);

            // Determine next group number
            string docKey = DataPersistenceService.GetDocumentKey(doc);
            // The default name uses the existing group count plus one. For example, 3 saved groups
            // give number 4. Deleting groups can make the number repeat an earlier one.
            int milestoneNum = (DataPersistenceService.Instance.GetGroups(docKey).Count) + 1;

            var group = new IssueGroup
            {
                Name = string.IsNullOrWhiteSpace(RequestedGroupName)
                    ? string.Format(HandlerStrings.Save_DefaultNameFmt, milestoneNum)
                    : RequestedGroupName!,
                Note = RequestedNote ?? string.Empty,
                ColorHex = RequestedColor,
                Elements = CollectElements(doc, selectedIds)
            };

            // Process link-side picks: each one contributes an IssueElement
            // that targets a specific linked element + link-instance id.
            foreach (var r in pickedLinkRefs)
            {
                var linkInst = doc.GetElement(r.ElementId) as RevitLinkInstance;
                var linkDoc = linkInst?.GetLinkDocument();
                if (linkDoc == null) continue;

                var linkedIds = Shared.Composites.Expand(linkDoc, new[] { r.LinkedElementId }, CompositeMode);
                foreach (var linkedId in linkedIds)
                {
                    var linkedElement = linkDoc.GetElement(linkedId);
                    if (linkedElement == null) continue;
                    // The link instance id comes from the host-side reference. Together with the
                    // linked element id it forms the duplicate key checked below, so composite
                    // expansion of several picks adds each linked element once.
                    long linkInstanceId = ElementIdHelper.GetValue(r.ElementId);
                    // Skip if an element with the same (linkInstanceId, elementId) already present
                    if (group.Elements.Any(e => e.IsLinked && e.LinkInstanceId == linkInstanceId
                        && e.ElementId == ElementIdHelper.GetValue(linkedId))) continue;
                    group.Elements.Add(AddElementsHandler.BuildLinkedIssueElement(linkDoc, linkedElement, linkInstanceId));
                }
            }

            // Saving comes before the event, so GroupSaved subscribers see a group that is already
            // persisted.
            DataPersistenceService.Instance.SaveGroup(docKey, group);
            GroupSaved?.Invoke(group);
        }
        catch (Exception ex)
        {
            Msg.Notify(string.Format(Lang.T(HandlerStrings.Save_UnexpectedFmt, HandlerStrings.Save_UnexpectedFmtEn), ex.GetType().Name, ex.Message), HandlerCommon.T_ClassName, icon: MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Ids that no longer resolve are dropped. Each entry records the document's full path in
    /// original case plus a file name, which the other handlers compare case-insensitively.
    /// </summary>
    private static List<IssueElement> CollectElements(Document doc, ICollection<ElementId> elementIds)
    {
        var result = new List<IssueElement>();
        foreach (var eid in elementIds)
        {
            var el = doc.GetElement(eid);
            if (el == null) continue;

            string category = el.Category != null ? el.Category.Name : HandlerStrings.Save_UncategorizedCat;
            string typeName = GetElementTypeName(doc, el);
            string elemName = el.Name ?? string.Empty;
            string docPath = doc.IsDetached ? string.Empty : doc.PathName;
            // With no path (detached or never saved), the document title stands in as the file
            // name.
            string docName = string.IsNullOrEmpty(docPath) ? doc.Title : System.IO.Path.GetFileName(docPath);

            result.Add(new IssueElement
            {
                ElementId = ElementIdHelper.GetValue(eid),
                Category = category,
                FamilyType = typeName,
                Name = elemName,
                RevitFileName = docName,
                RevitFilePath = docPath
            });
        }
        return result;
    }

    /// <summary>
    /// Returns the name of the element's type element when one exists. Otherwise, or on any
    /// exception, it returns the API class name of the element.
    /// </summary>
    private static string GetElementTypeName(Document doc, Element el)
    {
        try
        {
            var typeId = el.GetTypeId();
            if (typeId != null && ElementIdHelper.IsValid(typeId))
            {
                var typeEl = doc.GetElement(typeId);
                if (typeEl != null) return typeEl.Name;
            }
        }
        catch { }
        return el.GetType().Name;
    }

    public string GetName() => HandlerStrings.Save_Name;

    /// <summary>
    /// Used only for the host pick when links are loaded. It rejects link instances and allows
    /// every reference.
    /// </summary>
    private sealed class NonLinkSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => !(elem is RevitLinkInstance);

        public bool AllowReference(Reference reference, XYZ position) => true;
    }
}
