/*
 * Lets the user pick host and linked elements from a modeless window and hands the picks back
 * through OnPicked. Execute runs on the Revit API thread. It collects the current selection, the
 * active view or the whole model into category, family and type nodes, optionally merges linked
 * documents, and shows the window. The window's apply and refresh requests are queued as external
 * events, so the nested handlers run back on the API thread. The linkNodeOwner dictionary is
 * shared by Collect and both handlers. Closing the window disposes both events and clears the
 * fields, so the next Execute builds a fresh window.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FilterPlus.Models;
using QUANOVIO.FilterPlus.Services;
using QUANOVIO.FilterPlus.ViewModels;
using QUANOVIO.FilterPlus.Views;
using QUANOVIO.ParameterFill.Models;
using QUANOVIO.Shared;
using System;
using System.Windows.Interop;
using App.Failures;
using Strings = Resources.Strings;

namespace QUANOVIO.ParameterFill.Handlers
{
    public class FilterPlusPickHandler : IExternalEventHandler
    {
        /// <summary>
        /// Receives host element ids and linked element references after an apply that found at
        /// least one element; the window is then closed.
        /// </summary>
        public Action<List<ElementId>, List<LinkedElemRef>>? OnPicked { get; set; }
        /// <summary>
        /// Receives user-facing messages; the closed-workset report for links also comes through
        /// here but does not stop the window from opening.
        /// </summary>
        public Action<string>? OnFailed { get; set; }
        public bool IncludeLinked { get; set; }
        public bool WholeModel { get; set; }
        public string GetName() { return Strings.amc(); }

        public void Execute(UIApplication app)
        {
            // Errors here are swallowed, so a missing document still reaches the null check below.
            try { LevelLookup.UseView(app?.ActiveUIDocument?.Document?.ActiveView); } catch { }
            try
            {
                
                // If a window is already open, it is only brought forward and no second window or
                // event pair is built; if Activate throws, the stale reference is dropped and a
                // new window is created.
                if (window != null)
                {
                    try { window.Activate(); return; }
                    catch { window = null; }
                }
                
                var uDoc = app.ActiveUIDocument;
                var doc = uDoc?.Document;
                if (doc == null || doc.ActiveView == null)
                { OnFailed?.Invoke(Lang.T(Strings.amD(), Strings.amd())); return; }
                CollectScope usedScope;
                int selCount, catCount;
                // The first pass always uses withLevel false; only the refresh handler passes the
                // view model's ShowLevel.
                var nodes = Collect(uDoc, IncludeLinked, WholeModel, false, this.linkNodeOwner, out usedScope, out selCount, out catCount);
                if (IncludeLinked)
                {
                    // This report is informational: OnFailed is called but the window is still
                    // built.
                    var bad = BrokenLinkRefs(doc);
                    if (bad.Count > 0)
                        OnFailed?.Invoke(Lang.T(
                            Strings.amE() + string.Join(Strings.aC(), bad.ToArray()) + Strings.ame(),
                            Strings.amF() + string.Join(Strings.aC(), bad.ToArray()) + Strings.amf()));
                }
                // Returns before any external event is created, so an empty scope leaves nothing
                // to dispose.
                if (nodes.Count == 0)
                { OnFailed?.Invoke(Lang.T(Strings.amG(), Strings.amg())); return; }
                var viewModel = new FilterPlusViewModel(nodes, usedScope, selCount, LevelLookup.NamesFor(doc, IncludeLinked));
                viewModel.WholeModel = WholeModel;
                // OnResult always shows the note in the window, but forwards to OnPicked and
                // closes the window only when host ids or link references came back; an empty
                // result keeps the window open for another try.
                applyHandler = new ApplyHandler
                {
                    ViewModel = viewModel,
                    LinkNodeOwner = this.linkNodeOwner,
                    OnResult = (note, ids, links) => { viewModel.SetStatus(note); if ((ids != null && ids.Count > 0) || (links != null && links.Count > 0)) { OnPicked?.Invoke(ids, links); Stop(); } }
                };
                applyEvent = SafeEvent.Create(applyHandler);
                viewModel.ApplyRequested += this.Apply;
                // IncludeLinked is read from this handler, while WholeModel and ShowLevel come
                // from the view model, so toggles made in the window take effect on the next
                // refresh.
                refreshHandler = new RefreshHandler
                {
                    Owner = this.linkNodeOwner,
                    IsLinkedOn = () => IncludeLinked,
                    IsWholeModel = () => viewModel.WholeModel,
                    IsShowLevel = () => viewModel.ShowLevel,
                    OnRefreshed = (nds, sc, sel, names) =>
                    {
                        var w = window;
                        // Refresh results arrive on the Revit thread and are marshalled to the
                        // window's dispatcher; once the window has closed and the field is null,
                        // the results are dropped.
                        if (w != null) w.Dispatcher.Invoke(new Action(() => viewModel.ApplyRefreshedData(nds, sc, sel, names)));
                    }
                };
                refreshEvent = SafeEvent.Create(refreshHandler);
                viewModel.RefreshRequested += this.RequestRefresh;
                window = new FilterPlusWindow(viewModel);
                // The handle is created before Show so the owner can be set to Revit's main
                // window, keeping the modeless window tied to Revit.
                var wHelper = new WindowInteropHelper(window);
                wHelper.EnsureHandle();
                wHelper.Owner = app.MainWindowHandle;
                window.Closed += this.OnWindowClosed;
                window.Show();
            }
            catch (Exception ex) { OnFailed?.Invoke(ex.Message); }
        }

        /// <summary>
        /// Maps each link family node key to its RevitLinkInstance id, using ordinal comparison.
        /// Collect clears and refills it each time. ApplyHandler looks up FamilyNode.FamilyName
        /// here to tell link nodes from host nodes.
        /// </summary>
        private readonly Dictionary<string, ElementId> linkNodeOwner = new Dictionary<string, ElementId>(StringComparer.Ordinal);

        /// <summary>
        /// Static, so it keeps counting down across all collects and instances; for example, the
        /// first category that exists only in links gets -1000000 and the next gets -1000001.
        /// </summary>
        static int nextLinkCategoryId = -1000000;

        /// <summary>
        /// For each link from LinkTree.Collect that has closed worksets, it adds one entry naming
        /// the link and at most four workset names, plus a suffix when there are more (six closed
        /// gives four names and the suffix). Any exception ends the scan and returns what was
        /// gathered so far.
        /// </summary>
        private static List<string> BrokenLinkRefs(Document doc)
        {
            var bad = new List<string>();
            try
            {
                foreach (var l in LinkTree.Collect(doc, null))
                {
                    var closedNames = LinkDiag.ClosedWorksets(l.Document);
                    if (closedNames.Count == 0) continue;
                    string list = string.Join(Strings.Bz(), closedNames.Take(4).ToArray());
                    if (closedNames.Count > 4) list += Strings.cs();
                    bad.Add(Strings.aG() + l.Name + Strings.Cu() + list);
                }
            }
            catch { /* best-effort diagnostic */ }
            return bad;
        }
        void Apply() { SafeEvent.RaiseQueued(applyEvent); }

        void RequestRefresh() { SafeEvent.RaiseQueued(refreshEvent); }

        /// <summary>
        /// A non-empty selection wins even in whole-model mode. Otherwise whole-model takes every
        /// non-type element, and view mode takes view elements that pass the visibility filter.
        /// selCount ends as the number of ids collected plus the link elements added by MergeLink.
        /// totalCount sums the family nodes added from links, so it stays zero without links.
        /// </summary>
        static List<CategoryNode> Collect(UIDocument uidoc, bool includeLinked, bool wholeModel, bool withLevel, Dictionary<string, ElementId> linkOwner, out CollectScope usedScope, out int selCount, out int totalCount)
        {
            var doc = uidoc.Document;
            var view = doc.ActiveView;
            // A null filter in whole-model mode also turns off the link visibility checks in the
            // loop below and in MergeLink.
            var phaseFilter = wholeModel ? null : new ViewVisibilityFilter(doc, view);
            selCount = 0; totalCount = 0;
            List<CategoryNode> nodes;
            var sel = uidoc.Selection.GetElementIds();
            if (sel != null && sel.Count > 0)
            {
                usedScope = CollectScope.Selection;
                nodes = ElementDataService.Collect(doc, usedScope, sel, withLevel);
                selCount = sel.Count;
            }
            else if (wholeModel)
            {
                usedScope = CollectScope.AllViews;
                List<ElementId> ids;
                using (var fec = new FilteredElementCollector(doc).WhereElementIsNotElementType()) ids = fec.ToElementIds().ToList();
                nodes = ElementDataService.Collect(doc, usedScope, ids, withLevel);
                selCount = ids.Count;
            }
            else
            {
                usedScope = CollectScope.CurrentView;
                List<ElementId> ids;
                // The view-scoped collector is narrowed further by the filter's IsElementVisible.
                using (var fec = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType()) ids = fec.ToElementIds().Where(vId => phaseFilter.IsElementVisible(doc.GetElement(vId))).ToList();
                nodes = ElementDataService.Collect(doc, usedScope, ids, withLevel);
                selCount = ids.Count;
            }
            nodes = nodes ?? new List<CategoryNode>();
            // Cleared even when links are off, so keys left from an earlier collect cannot make
            // ApplyHandler treat a node as linked.
            linkOwner.Clear();
            if (!includeLinked) return nodes;
            foreach (var l in LinkTree.Collect(doc, null))
            {
                // In view mode, a link is skipped when its host instance cannot be found or is not
                // visible.
                if (phaseFilter != null)
                { var li = doc.GetElement(l.HostInstanceId) as RevitLinkInstance; if (li == null || !phaseFilter.IsLinkVisible(li)) continue; }
                totalCount += MergeLink(l, nodes, linkOwner, phaseFilter, withLevel, ref selCount);
            }
            return nodes;
        }

        /// <summary>
        /// Groups the link's view-independent, non-type elements by category, then family, then
        /// type (and level when withLevel is set). It then appends new FamilyNodes to the category
        /// in merged with the same ordinal name, or to a newly created category. Returns the number
        /// of family nodes added and raises selCount by the number of elements grouped.
        /// </summary>
        private static int MergeLink(LinkedDocRef l, List<CategoryNode> merged, Dictionary<string, ElementId> linkOwner,
            ViewVisibilityFilter lp, bool withLevel, ref int selCount)
        {
            var ldoc = l.Document; var lname = l.Name;
            var tree = new Dictionary<string, Dictionary<string, Dictionary<string, TypeGroup>>>();
            int count = 0;
            // The context is built with the link's transform. Its outline, when not null, first
            // narrows the collector by bounding box, before the per-element IsVisible test.
            var ctx = lp == null ? null : lp.CreateVisibilityFilter(l.Transform, ldoc);
            var lcol = new FilteredElementCollector(ldoc).WhereElementIsNotElementType().WhereElementIsViewIndependent();
            Outline scanOutline = ctx == null ? null : ctx.Outline;
            if (scanOutline != null) lcol = lcol.WherePasses(new BoundingBoxIntersectsFilter(scanOutline));
            using (lcol)
            foreach (var e in lcol.ToElements())
            {
                // Elements with no valid category, or whose category or name cannot be read, are
                // skipped rather than failing the whole link.
                if (e == null || !e.IsValidObject) continue;
                Category cat = null;
                try { cat = e.Category; } catch { }
                if (cat == null) continue;
                if (ctx != null && !ctx.IsVisible(e, cat)) continue;
                string catKey;
                try { catKey = cat.Name; } catch { continue; }
                if (string.IsNullOrWhiteSpace(catKey)) continue;
                // The family key defaults to the category name. A FamilySymbol gives its Family
                // name, and other types give FamilyName or fall back to the category. The type
                // name comes from the type element or, without one, from the element itself.
                string famKey = catKey, typeNm;
                try
                {
                    var typeId = e.GetTypeId();
                    var et = typeId != null ? ldoc.GetElement(typeId) as ElementType : null;
                    if (et != null)
                    {
                        if (et is FamilySymbol fs && fs.Family != null) famKey = fs.Family.Name;
                        else { try { famKey = string.IsNullOrWhiteSpace(et.FamilyName) ? catKey : et.FamilyName; } catch { famKey = catKey; } }
                        typeNm = et.Name;
                    }
                    else typeNm = e.Name;
                }
                catch { typeNm = catKey; }
                if (string.IsNullOrWhiteSpace(typeNm)) typeNm = Strings.acd();
                string lvName = null; double lvElev = 0;
                if (withLevel)
                {
                    var lv = LevelLookup.Of(ldoc, e);
                    if (lv != null)
                    {
                        try { lvName = lv.Name; } catch { }
                        try { lvElev = lv.Elevation; } catch { }
                    }
                    // Elements without a level get a fallback name and elevation double.MaxValue,
                    // so they sort after every leveled group with the same type name.
                    if (string.IsNullOrEmpty(lvName)) { lvName = Lang.T(Strings.amH(), Strings.amh()); lvElev = double.MaxValue; }
                }
                // The level joins the key only when levels are on, so one type placed on two
                // levels yields two groups; without levels, all instances of a type share a single
                // group.
                string key = lvName == null ? typeNm : typeNm + Strings.SH() + lvName;
                if (!tree.TryGetValue(catKey, out var byFam)) { byFam = new Dictionary<string, Dictionary<string, TypeGroup>>(); tree[catKey] = byFam; }
                if (!byFam.TryGetValue(famKey, out var byType)) { byType = new Dictionary<string, TypeGroup>(); byFam[famKey] = byType; }
                if (!byType.TryGetValue(key, out var slot)) { slot = new TypeGroup { TypeName = typeNm, levelName = lvName, elevation = lvElev }; byType[key] = slot; }
                slot.elementIds.Add(e.Id);
                count++;
            }
            selCount += count;
            int addedFams = 0;
            // Type node numbering restarts at 1 for every link merged.
            int ord = 1;
            // Categories and families are emitted in key order, and types by name and then
            // elevation, so levels ascend within a type.
            foreach (var cp in tree.OrderBy(kv => kv.Key))
            {
                var mc = merged.FirstOrDefault(n => string.Equals(n.CategoryName, cp.Key, StringComparison.Ordinal));
                if (mc == null) { mc = new CategoryNode(nextLinkCategoryId--, cp.Key); merged.Add(mc); }
                foreach (var fp in cp.Value.OrderBy(kv => kv.Key))
                {
                    // The link name is part of the key, so the same family in two links becomes
                    // two nodes, each mapped to its own link instance in linkOwner.
                    string famKey = Strings.aau() + lname + Strings.om() + fp.Key;
                    var fn = new FamilyNode(famKey, mc);
                    linkOwner[famKey] = l.HostInstanceId;
                    foreach (var tp in fp.Value.OrderBy(kv => kv.Value.TypeName).ThenBy(kv => kv.Value.elevation))
                    {
                        var tn = new TypeNode(ord++, tp.Value.TypeName, fn) { Count = tp.Value.elementIds.Count, LevelName = tp.Value.levelName };
                        tn.ElementIds.AddRange(tp.Value.elementIds);
                        fn.Types.Add(tn);
                    }
                    mc.Families.Add(fn);
                    addedFams++;
                }
            }
            return addedFams;
        }

        /// <summary>
        /// OnResult runs on the Revit API thread, so the close is posted to the window's
        /// dispatcher; closing then triggers OnWindowClosed.
        /// </summary>
        void Stop()
        {
            var w = window;
            if (w == null) return;
            try { w.Dispatcher.BeginInvoke(new Action(() => { try { w.Close(); } catch { } })); } catch { }
        }

        /// <summary>
        /// Disposes both events and nulls every field, including window, so the next Execute builds
        /// a new window instead of activating a dead one.
        /// </summary>
        void OnWindowClosed(object s, EventArgs e)
        {
            try { applyEvent?.Dispose(); } catch { }
            try { refreshEvent?.Dispose(); } catch { }
            applyEvent = null; applyHandler = null; refreshEvent = null; refreshHandler = null; window = null;
        }

        private FilterPlusWindow window;
        private ExternalEvent applyEvent;
        private ApplyHandler applyHandler;
        private ExternalEvent refreshEvent;
        private RefreshHandler refreshHandler;

        /// <summary>
        /// Collects element ids for one type (and level) key in MergeLink; the elevation is used
        /// only for ordering.
        /// </summary>
        private class TypeGroup
        {
            public string TypeName;
            public string levelName;
            public double elevation;
            public readonly List<ElementId> elementIds = new List<ElementId>();
        }

        /// <summary>
        /// Runs Collect again with the current toggles and passes the new nodes, scope, count and
        /// level names to OnRefreshed.
        /// </summary>
        private class RefreshHandler : IExternalEventHandler
        {
            private Dictionary<string, ElementId> owner;
            private Func<bool> isLinkedOn;
            private Func<bool> isWholeModel;
            private Func<bool> isShowLevel;
            private Action<List<CategoryNode>, CollectScope, int, List<string>> onRefreshed;
            public Dictionary<string, ElementId> Owner { get { return this.owner; } set { this.owner = value; } }
            public Func<bool> IsLinkedOn { get { return isLinkedOn; } set { isLinkedOn = value; } }
            public Func<bool> IsWholeModel { get { return this.isWholeModel; } set { this.isWholeModel = value; } }
            public Func<bool> IsShowLevel { get { return this.isShowLevel; } set { this.isShowLevel = value; } }
            public Action<List<CategoryNode>, CollectScope, int, List<string>> OnRefreshed { get { return onRefreshed; } set { onRefreshed = value; } }
            public string GetName() { return Strings.ccs(); }

            public void Execute(UIApplication app)
            {
                try { LevelLookup.UseView(app?.ActiveUIDocument?.Document?.ActiveView); } catch { }
                try
                {
                    var uDoc = app.ActiveUIDocument;
                    var doc = uDoc?.Document;
                    // Without a document it still reports an empty result, so the window is
                    // cleared rather than left with stale nodes.
                    if (doc == null || doc.ActiveView == null) { OnRefreshed?.Invoke(new List<CategoryNode>(), CollectScope.CurrentView, 0, null); return; }
                    bool withLinks = IsLinkedOn != null && IsLinkedOn();
                    bool wholeModel = IsWholeModel != null && IsWholeModel();
                    bool showLevel = IsShowLevel != null && IsShowLevel();
                    CollectScope usedScope;
                    int selCount, catCount;
                    // When Owner is null, a throwaway dictionary receives the link keys, so
                    // ApplyHandler would not see them.
                    var nodes = Collect(uDoc, withLinks, wholeModel, showLevel,
                        Owner ?? new Dictionary<string, ElementId>(StringComparer.Ordinal),
                        out usedScope, out selCount, out catCount);
                    bool na = IsLinkedOn != null && IsLinkedOn();
                    OnRefreshed?.Invoke(nodes, usedScope, selCount, LevelLookup.NamesFor(doc, na));
                }
                catch (Exception ex) { Msg.Show(Lang.T(Strings.bTJ(), Strings.bTj()) + ex.Message, Strings.IU()); }
            }
        }

        /// <summary>
        /// Turns the checked type nodes into Revit selection ids for host elements and
        /// LinkedElemRef entries for linked ones.
        /// </summary>
        private class ApplyHandler : IExternalEventHandler
        {
            private FilterPlusViewModel viewModel;
            private Dictionary<string, ElementId> linkNodeOwner;
            private Action<string, List<ElementId>, List<LinkedElemRef>> onResult;
            public FilterPlusViewModel ViewModel { get { return viewModel; } set { viewModel = value; } }
            public Dictionary<string, ElementId> LinkNodeOwner { get { return linkNodeOwner; } set { linkNodeOwner = value; } }
            public Action<string, List<ElementId>, List<LinkedElemRef>> OnResult { get { return onResult; } set { onResult = value; } }
            public string GetName() { return Strings.ccT(); }

            public void Execute(UIApplication app)
            {
                try { LevelLookup.UseView(app?.ActiveUIDocument?.Document?.ActiveView); } catch { }
                var hostIds = new List<ElementId>();
                var linkRefs = new List<LinkedElemRef>();
                try
                {
                    var uDoc = app.ActiveUIDocument;
                    var doc = uDoc?.Document;
                    if (doc == null) { OnResult?.Invoke(Lang.T(Strings.abu(), Strings.abV()), null, null); return; }
                    // A non-empty effective level name acts as an extra filter: only elements that
                    // LevelLookup.Matches against it are kept.
                    string levelName = ViewModel != null ? ViewModel.EffectiveLevelName : null;
                    // Caches the link document per link instance id, including null when the id is
                    // not a RevitLinkInstance or its document is not loaded.
                    var hostDocs = new Dictionary<ElementId, Document>();
                    var owner = new LinkOwnerFinder(doc);
                    foreach (var c in ViewModel?.Categories ?? new System.Collections.ObjectModel.ObservableCollection<CategoryNode>())
                    {
                        foreach (var f in c.Families)
                        {
                            ElementId host = null;
                            // A family counts as linked only when its FamilyName is a key in
                            // LinkNodeOwner; host then holds that link instance id.
                            bool isLink = LinkNodeOwner != null && f.FamilyName != null && LinkNodeOwner.TryGetValue(f.FamilyName, out host);
                            foreach (var t in f.Types)
                            {
                                // Only types checked with true count; false and null are both
                                // skipped.
                                if (t.IsChecked != true) continue;
                                if (isLink)
                                {
                                    Document ldoc;
                                    if (!hostDocs.TryGetValue(host, out ldoc))
                                    { var li = doc.GetElement(host) as RevitLinkInstance; ldoc = li != null ? li.GetLinkDocument() : null; hostDocs[host] = ldoc; }
                                    foreach (var elId in t.ElementIds)
                                    {
                                        // The finder may resolve a more specific document for the
                                        // element; otherwise the instance's link document is used.
                                        // With no document at all, the element is kept without a
                                        // level test.
                                        var edoc = owner.Find(host, elId) ?? ldoc;
                                        if (string.IsNullOrEmpty(levelName) || edoc == null || OnLevel(edoc, edoc.GetElement(elId), levelName))
                                            linkRefs.Add(new LinkedElemRef(host, elId, LinkSource(edoc)));
                                    }
                                }
                                else
                                {
                                    // When a level filter is set, host ids whose element cannot be
                                    // fetched fail OnLevel and are dropped.
                                    foreach (var id in t.ElementIds) if (string.IsNullOrEmpty(levelName) || OnLevel(doc, doc.GetElement(id), levelName)) hostIds.Add(id);
                                }
                            }
                        }
                    }
                    if (hostIds.Count == 0 && linkRefs.Count == 0)
                    {
                        // Null lists here keep the window open, because OnResult only forwards
                        // non-empty results.
                        OnResult?.Invoke(Lang.T(Strings.bTd(), Strings.bTE()), null, null);
                    }
                    else
                    {
                        // Only host ids go into Revit's selection, and a failure there is ignored;
                        // link references are only reported through OnResult.
                        if (hostIds.Count > 0) { try { uDoc.Selection.SetElementIds(hostIds); } catch { } }
                        string msg = linkRefs.Count > 0 ? Lang.T($"{hostIds.Count}{Strings.aiR()}{linkRefs.Count}{Strings.ccV()}", $"{Strings.ccU()}{hostIds.Count}{Strings.ul()}{linkRefs.Count}{Strings.ccv()}") : Lang.T($"{hostIds.Count}{Strings.cct()}", $"{Strings.ccU()}{hostIds.Count}{Strings.ccu()}");
                        OnResult?.Invoke(msg, hostIds, linkRefs);
                    }
                }
                catch (Exception ex)
                {
                    OnResult?.Invoke(Lang.T(Strings.bTh(), Strings.bTI()) + ex.Message, null, null);
                }
            }

            /// <summary>
            /// Returns the link document's path, or null when it is blank, the document is null or
            /// reading the path throws.
            /// </summary>
            private static string LinkSource(Document ldoc)
            {
                try { string p = ldoc != null ? ldoc.PathName : null; return string.IsNullOrWhiteSpace(p) ? null : p; } catch { return null; }
            }

            /// <summary>
            /// A null element never matches a level.
            /// </summary>
            private static bool OnLevel(Document doc, Element e, string levelName)
            {
                return e != null && LevelLookup.Matches(doc, e, levelName);
            }
        }
    }
}
