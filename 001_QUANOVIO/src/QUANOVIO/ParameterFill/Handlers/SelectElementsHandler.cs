using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QUANOVIO.ParameterFill.Handlers
{
    /// <summary>
    /// External event handler that uses the native Revit selection UI to pick elements.
    /// The WPF window is hidden during selection and restored afterwards.
    /// </summary>
    public class SelectElementsHandler : IExternalEventHandler
    {
        public List<ElementId> SelectedElementIds { get; private set; } = new List<ElementId>();

        /// <summary>
        /// Linked-element references picked directly from linked models.
        /// </summary>
        public List<Models.LinkedElemRef> SelectedLinkedRefs { get; private set; } = new List<Models.LinkedElemRef>();

        public List<Models.ParameterInfo> CollectedParameters { get; private set; } =
            new List<Models.ParameterInfo>();

        public string ErrorMessage { get; private set; }
        public bool IncludeLinked { get; set; } = false;
        public Shared.Composites.Mode CompositeMode { get; set; } = Shared.Composites.Mode.Both;

        public Action<List<Models.ParameterInfo>, int> OnComplete { get; set; }
        public Action OnRequestHide { get; set; }
        public Action OnRequestShow { get; set; }
        public Action OnRequestNativePick { get; set; }

        /// <summary>
        /// When true, use the provided selection state without opening Revit's picker
        /// if nothing is currently selected.
        /// </summary>
        public bool UseCurrentSelection { get; set; }

        /// <summary>
        /// Explicit host element IDs to use instead of the current selection; consumed once.
        /// </summary>
        public List<ElementId> PresetElementIds { get; set; }

        /// <summary>
        /// Explicit linked-element references to use instead of the current selection; consumed once.
        /// </summary>
        public List<Models.LinkedElemRef> PresetLinkedRefs { get; set; }

        public void Execute(UIApplication app)
        {
            ErrorMessage = null;

            try
            {
                var uiDoc = app.ActiveUIDocument;
                var doc = uiDoc.Document;
                SelectedLinkedRefs = new List<Models.LinkedElemRef>();

                // Presets bypass the picker and the link-instance filter below. Both preset lists
                // are cleared after this run, so the next Execute goes back to the live selection.
                if ((PresetElementIds != null && PresetElementIds.Count > 0) ||
                    (PresetLinkedRefs != null && PresetLinkedRefs.Count > 0))
                {
                    SelectedElementIds = Expand(doc,
                        (PresetElementIds ?? new List<ElementId>()).Where(
                            id => id != ElementId.InvalidElementId));
                    SelectedLinkedRefs = ExpandLinked(doc, PresetLinkedRefs ?? new List<Models.LinkedElemRef>());
                    // Cleared only on success. If an earlier step throws, the presets stay set for
                    // the next run.
                    PresetElementIds = null;
                    PresetLinkedRefs = null;
                    CollectedParameters = CollectParameters(doc, SelectedElementIds, SelectedLinkedRefs);
                    // The count is taken after expansion, so a group counts as its members, not as
                    // one pick.
                    OnComplete?.Invoke(CollectedParameters,
                        SelectedElementIds.Count + SelectedLinkedRefs.Count);
                    return;
                }

                // Host-model pick. When linked elements are included, link instances are excluded
                // here; linked elements are picked below and tracked through their LinkedElementId.
                SelectedElementIds = Expand(doc, uiDoc.Selection.GetElementIds()
                    .Where(id => id != ElementId.InvalidElementId)
                    .Where(id => !IncludeLinked || !(doc.GetElement(id) is RevitLinkInstance)));
                // UseCurrentSelection is read and reset in one step, so it applies to this run
                // only.
                bool useExistingSelection = UseCurrentSelection;
                UseCurrentSelection = false;

                if (IncludeLinked)
                {
                    // Linked elements that were already selected before the add-in opened are
                    // consumed once, just like the host-model pre-selection above.
                    try
                    {
                        // Selection references can point into links. Ones without a
                        // LinkedElementId are dropped by AddLinkedRef.
                        foreach (Reference r in uiDoc.Selection.GetReferences())
                        {
                            AddLinkedRef(r);
                        }
                    }
                    catch
                    {
                        // Non-critical.
                    }

                    // The linked picker opens only when nothing linked was preselected and the
                    // caller did not ask to keep the current selection.
                    if (!SelectedLinkedRefs.Any() && !useExistingSelection)
                    {
                        OnRequestHide?.Invoke();
                        try
                        {
                            var refs = uiDoc.Selection.PickObjects(ObjectType.LinkedElement,
                                Shared.Lang.T("Выберите элементы в связанных моделях (Esc — пропустить), готово — ПКМ → Готово",
                                    "Pick elements in linked models (Esc to skip), when done — RMB → Done"));
                            if (refs != null) foreach (var r in refs) AddLinkedRef(r);
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { /* skip linked */ }
                        finally
                        {
                            // The window is restored even when the user presses Esc or the pick
                            // fails.
                            OnRequestShow?.Invoke();
                        }
                    }
                }

                var hasSelection = SelectedElementIds.Any() || SelectedLinkedRefs.Any();
                if (!hasSelection && !useExistingSelection)
                {
                    // With nothing picked, the pick is handed to the caller and OnComplete is not
                    // raised. Without a callback, this falls through to the "select at least one"
                    // error.
                    if (OnRequestNativePick != null)
                    {
                        OnRequestNativePick.Invoke();
                        return;
                    }
                }

                // Linked expansion runs once, after both preselected and picked references are
                // gathered.
                SelectedLinkedRefs = ExpandLinked(doc, SelectedLinkedRefs);

                if (!SelectedElementIds.Any() && !SelectedLinkedRefs.Any())
                {
                    ErrorMessage = Shared.Lang.T("Выберите хотя бы один элемент", "Select at least one element");
                    OnComplete?.Invoke(null, 0);
                    return;
                }

                CollectedParameters = CollectParameters(doc, SelectedElementIds, SelectedLinkedRefs);
                OnComplete?.Invoke(CollectedParameters, SelectedElementIds.Count + SelectedLinkedRefs.Count);
            }
            catch (Exception ex)
            {
                // Any failure reports as a null parameter list with a zero count, the same as an
                // empty selection.
                ErrorMessage = ex.Message;
                OnComplete?.Invoke(null, 0);
            }
        }

        /// <summary>
        /// Records a reference that points into a linked model.
        /// </summary>
        private void AddLinkedRef(Reference reference)
        {
            // A reference into the host model has no valid LinkedElementId and is ignored.
            var link = reference?.LinkedElementId;
            if (link != null && link != ElementId.InvalidElementId)
                SelectedLinkedRefs.Add(new Models.LinkedElemRef(reference.ElementId, link));
        }

        /// <summary>
        /// Expands composite elements in the given document according to the composite mode.
        /// </summary>
        private List<ElementId> Expand(Document doc, IEnumerable<ElementId> ids) =>
            Shared.Composites.Expand(doc, ids, CompositeMode);

        private static string ResolvedFilePath(Document doc)
        {
            try
            {
                var path = doc?.PathName;
                // An unsaved document has an empty path. Null is returned so callers can fall back
                // to the title.
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
            catch { return null; }
        }

        /// <summary>
        /// Expands picked linked-model elements: each member resolves back to its own source
        /// document (nested through more link layers if needed) and keeps its link instance id.
        /// </summary>
        private List<Models.LinkedElemRef> ExpandLinked(Document doc, List<Models.LinkedElemRef> refs)
        {
            // An empty input is returned as the same list instance, not a copy.
            if (doc == null || refs == null || refs.Count == 0)
                return refs ?? new List<Models.LinkedElemRef>();

            var byLink = new Dictionary<ElementId, List<ElementId>>();
            foreach (var r in refs)
            {
                // Incomplete references are dropped from the result, not passed through.
                if (r == null || r.LinkInstanceId == null || r.ElementId == null) continue;
                if (!byLink.TryGetValue(r.LinkInstanceId, out var list))
                    byLink[r.LinkInstanceId] = list = new List<ElementId>();
                list.Add(r.ElementId);
            }

            var expanded = new List<Models.LinkedElemRef>();
            var resolver = new Shared.LinkOwnerFinder(doc);
            foreach (var kv in byLink)
            {
                Document origin = null;
                try { origin = (doc.GetElement(kv.Key) as RevitLinkInstance)?.GetLinkDocument(); }
                catch { /* fall back per id */ }

                // Group the members by the document that actually owns them.
                var byOwner = new Dictionary<Document, List<ElementId>>();
                foreach (var id in kv.Value)
                {
                    // If neither the resolver nor the link instance yields a document, the
                    // reference is kept unexpanded and without a path.
                    var owner = resolver.Find(kv.Key, id) ?? origin;
                    if (owner == null)
                    {
                        expanded.Add(new Models.LinkedElemRef(kv.Key, id));
                        continue;
                    }
                    if (!byOwner.TryGetValue(owner, out var ownerIds))
                        byOwner[owner] = ownerIds = new List<ElementId>();
                    ownerIds.Add(id);
                }

                foreach (var owned in byOwner)
                {
                    var path = ResolvedFilePath(owned.Key);
                    // Composite expansion runs inside the owning document, so group members
                    // resolve there. Every result keeps the top-level link instance id.
                    foreach (var id in Expand(owned.Key, owned.Value))
                        expanded.Add(new Models.LinkedElemRef(kv.Key, id, path));
                }
            }
            return expanded;
        }

        private List<Models.ParameterInfo> CollectParameters(
            Document doc, List<ElementId> elemIds, List<Models.LinkedElemRef> linkedRefs)
        {
            // Key by parameter identity and merge across all elements, so one entry
            // carries every element that has that parameter.
            var byName = new Dictionary<string, Models.ParameterInfo>();
            var perElement = new Dictionary<string, List<Models.ParameterInfo>>(StringComparer.Ordinal);
            var hostIds = new HashSet<ElementId>();

            // Host-model elements.
            foreach (var elemId in elemIds)
            {
                // The HashSet drops repeated host ids, so an element is registered under a
                // parameter at most once.
                if (elemId == null || !hostIds.Add(elemId)) continue;
                var elem = doc.GetElement(elemId);
                if (elem == null) continue;
                var elemParams = ResolveParameters(byName, perElement, elem, "host");
                foreach (var p in elemParams) p.ElementsWithParam.Add(elemId);
            }

            // Linked-model elements: resolved with their source document. Parameter resolution
            // is cached per (link, category, type); the reference is added per element, so one
            // entry carries the linked references of every matching element, like host ids.
            if (linkedRefs != null && linkedRefs.Count > 0)
            {
                var linkDocs = new Dictionary<ElementId, Document>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var linkedResolver = new Shared.LinkOwnerFinder(doc);
                foreach (var lr in linkedRefs)
                {
                    if (lr == null || lr.LinkInstanceId == null || lr.ElementId == null) continue;
                    // A link id plus element id key, split by a NUL, removes duplicate linked
                    // picks.
                    if (!seen.Add(lr.LinkInstanceId + "\0" + lr.ElementId)) continue;

                    if (!linkDocs.TryGetValue(lr.LinkInstanceId, out var linkDoc))
                    {
                        // Null is cached too, so a link without a loaded document is looked up
                        // once and all its references are skipped.
                        linkDoc = (doc.GetElement(lr.LinkInstanceId) as RevitLinkInstance)
                            ?.GetLinkDocument();
                        linkDocs[lr.LinkInstanceId] = linkDoc;
                    }
                    if (linkDoc == null) continue;
                    // The owning document is resolved by the element's own ID, falling back to
                    // the link's document.
                    var ownerDoc = linkedResolver.Find(lr.LinkInstanceId, lr.ElementId) ?? linkDoc;
                    var elem = ownerDoc.GetElement(lr.ElementId);
                    if (elem == null) continue;
                    var ownerPath = ResolvedFilePath(ownerDoc);
                    var elemParams = ResolveParameters(byName, perElement,
                        elem, "link:" + lr.LinkInstanceId + "\0" + (ownerPath ?? ownerDoc.Title));
                    foreach (var p in elemParams) p.LinkedElements.Add(lr);
                }
            }

            // Consolidate non-built-in entries that share name and storage type: the same
            // logical parameter can surface under different identities within or across
            // models. The first entry absorbs the others and is matched by name.
            foreach (var g in byName.Where(kv => !kv.Key.StartsWith("bip:", StringComparison.Ordinal))
                .GroupBy(kv => kv.Value.Name + "\0" + kv.Value.StorageType).Where(g => g.Count() > 1).ToList())
            {
                // The groups are materialized by ToList, so removing entries from byName below
                // does not disturb the enumeration.
                var grp = g.ToList();
                var primary = grp[0].Value;
                primary.MatchByName = true;
                foreach (var kv in grp.Skip(1))
                {
                    var other = kv.Value;
                    // The merged entry carries every kind flag its members had.
                    primary.KindFlags |= other.KindFlags;
                    foreach (var id in other.ElementsWithParam)
                        if (!primary.ElementsWithParam.Contains(id)) primary.ElementsWithParam.Add(id);
                    foreach (var lr in other.LinkedElements) primary.LinkedElements.Add(lr);
                    // It stays read-only only if every merged identity was read-only, matching the
                    // writable-wins rule in ResolveParameters.
                    primary.IsReadOnly = primary.IsReadOnly && other.IsReadOnly;
                    byName.Remove(kv.Key);
                }
            }

            // False sorts before true, so editable parameters come first, then by name.
            return byName.Values.OrderBy(p => p.IsReadOnly).ThenBy(p => p.Name).ToList();
        }

        private List<Models.ParameterInfo> ResolveParameters(
            Dictionary<string, Models.ParameterInfo> byName,
            Dictionary<string, List<Models.ParameterInfo>> perElement,
            Element elem, string scopeKey)
        {
            // Elements without a category share the empty category key.
            var catKey = elem.Category != null ? elem.Category.Id.ToString() : "";
            // Cache key: scope, category, type id and element class.
            var key = scopeKey + "\0" + catKey + "\0" + elem.GetTypeId() + "\0" +
                      elem.GetType().Name;
            // The cached list holds the same ParameterInfo objects. Callers add their own element
            // to each, so every element of a matching type is registered without rereading
            // parameters.
            if (perElement.TryGetValue(key, out var cached)) return cached;

            var result = new List<Models.ParameterInfo>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Parameter param in elem.Parameters)
            {
                if (param?.Definition == null) continue;
                // None-type ("no data") parameters cannot hold a value - cannot be selected in the UI
                if (param.StorageType == StorageType.None) continue;
                var uid = UidOf(param);
                // Seen is per element, so one parameter is not added twice for the same element.
                if (!seen.Add(uid)) continue;          // duplicate param on the element

                if (!byName.TryGetValue(uid, out var info))
                {
                    info = new Models.ParameterInfo
                    {
                        Name = param.Definition.Name,
                        StorageType = param.StorageType,
                        BuiltInParam = BuiltInParameter.INVALID,
                        IsReadOnly = param.IsReadOnly
                    };
                    if (param.IsShared)
                    {
                        info.IsShared = true;
                        info.SharedParamGuid = param.GUID;
                    }
                    else if (param.Definition is InternalDefinition internalDef)
                    {
                        info.BuiltInParam = internalDef.BuiltInParameter;
                    }
                    info.KindFlags = uid.StartsWith("nam:", StringComparison.Ordinal) ? Models.ParameterKindFlags.Name
                        : elem is ElementType ? Models.ParameterKindFlags.Type
                        : Models.ParameterKindFlags.Instance;
                    // Entries are shared across host and linked scopes through the uid key, so one
                    // parameter collects host ids and linked references alike.
                    byName[uid] = info;
                }

                // Writable wins across elements of the multi-selection: a param is editable
                // as long as at least one selected element lets us write it.
                if (!param.IsReadOnly) info.IsReadOnly = false;

                result.Add(info);
            }
            perElement[key] = result;
            return result;
        }

        /// <summary>
        /// Identity of a parameter: the GUID for a shared parameter, the enum value for a
        /// built-in parameter, otherwise the definition name.
        /// </summary>
        private string UidOf(Parameter p)
        {
            if (p.IsShared) return "guid:" + p.GUID;
            if (p.Definition is InternalDefinition id && id.BuiltInParameter != BuiltInParameter.INVALID)
                return "bip:" + id.BuiltInParameter;
            // Name-based identity is the fallback when a parameter is neither shared nor built-in.
            // Such entries can later merge by name and storage type.
            return "nam:" + p.Definition.Name;
        }

        public string GetName() { return "ParameterFill_SelectElements"; }
    }

}
