/*
 * Revit external command that opens a modeless interference-finding window for the active
 * document. It collects the ids of all non-type elements, builds the FilterPlus category tree from
 * them, then calls BuildLinkData to match model elements of the linked documents against that tree
 * by category, family and type name and to record their ids per link key. Static fields hold the
 * single window and its two external events across invocations. A new run closes any previous
 * window and creates fresh handlers, and each window's Closed handler disposes the events and
 * clears those fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FindInterfer.Events;
using QUANOVIO.FindInterfer.Models;
using QUANOVIO.FindInterfer.Views;
using QUANOVIO.FilterPlus.Models;
using QUANOVIO.FilterPlus.Services;
using QUANOVIO.FilterPlus.ViewModels;
using QUANOVIO.Shared;

namespace QUANOVIO.FindInterfer.Commands
{
    /* 查找干涉 · Revit external command.
	 *   1. 收集文档中的非类型图元, 建 FilterPlus 树;
	 *   2. 收集所有链接文档中的模型图元, 挂到树中对应的类别/族/类型下;
	 *   3. 构造 FindInterferWindow 并 Show（非模态）。
	 */
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FindInterferCommand : IExternalCommand
    {
        /// <summary>
        /// Static, so the window and its events persist between command invocations for the rest of
        /// the Revit session.
        /// </summary>
        private static FindInterferWindow? window;
        private static ExternalEvent? runEvent;
        private static InterferRunHandler? runHandler;
        private static ExternalEvent? zoomEvent;
        private static InterferZoomHandler? zoomHandler;

        /// <summary>
        /// Id source for nodes created only from linked documents; each use decrements it, and
        /// being static it keeps decreasing across runs, so these ids do not repeat within a
        /// session.
        /// </summary>
        private static int nextNodeId = -1073741824;

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                UIApplication uiapp = commandData.Application;
                UIDocument? uidoc = uiapp.ActiveUIDocument;
                if (uidoc == null || uidoc.Document == null)
                {
                    Msg.Show(Lang.T("无活动文档", "No active document"), "Find Interfer");
                    return Result.Cancelled;
                }
                Document doc = uidoc.Document;
                App.UIApp = uiapp;

                // 窗口已开且 RunHandler 正在计算 → 复用现有窗口。
                if (window != null && window.IsLoaded && runHandler != null && runHandler.IsRunning)
                {
                    WindowHelper.Restore(window);
                    return Result.Succeeded;
                }

                // collect all instance elements (non-type)
                List<ElementId> allIds;
                // The collector is disposed right after the ids are copied out; the count of these
                // ids is passed on as the element total.
                using (FilteredElementCollector fec = new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    allIds = fec.ToElementIds().ToList();
                }

                // build the FilterPlus tree
                List<CategoryNode> tree = ElementDataService.Collect(doc, CollectScope.AllViews, allIds, false);

                // An empty host tree ends the command before any linked document is scanned.
                if (tree.Count == 0)
                {
                    Msg.Show(Lang.T("文档中无图元", "No elements in document"), "Find Interfer");
                    return Result.Cancelled;
                }

                // FindInterfer-specific filter data from the linked documents
                InterferLinkData interfer = BuildLinkData(doc, tree);

                FilterPlusViewModel fpVm = new FilterPlusViewModel(tree, CollectScope.AllViews, allIds.Count, null);

                // fresh instance per run; close the prior window
                if (window != null)
                {
                    try { window.Close(); } catch { }
                    window = null;
                }
                runHandler = new InterferRunHandler();
                runEvent = SafeEvent.Create(runHandler); // transaction
                // The handler keeps a reference to its own external event.
                runHandler.Event = runEvent;
                zoomHandler = new InterferZoomHandler();
                zoomEvent = SafeEvent.Create(zoomHandler); // zoom

                window = new FindInterferWindow(fpVm, tree, interfer, allIds.Count, runHandler, zoomHandler, zoomEvent, doc.Title, DocKey.FileStem(doc));

                // parent the window to the Revit main window
                System.Windows.Interop.WindowInteropHelper h = new System.Windows.Interop.WindowInteropHelper(window);
                // The native handle must exist before Owner can be set; owning the window by the
                // Revit main window keeps it tied to Revit.
                h.EnsureHandle();
                h.Owner = uiapp.MainWindowHandle;
                // Any close, including the one above, disposes both events and clears every static
                // field, so the next run starts fresh.
                window.Closed += delegate
                {
                    runEvent?.Dispose(); zoomEvent?.Dispose();
                    runEvent = null; runHandler = null; zoomEvent = null; zoomHandler = null;
                    window = null;
                };
                // Show is modeless: Execute returns at once, and later work goes through the
                // external events.
                window.Show();

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation maps to Cancelled; any other exception puts its message in
                // the out parameter and maps to Failed.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /* Build the FindInterfer-specific filter data against the live document list. */
        private static InterferLinkData BuildLinkData(Document doc, List<CategoryNode> tree)
        {
            // If collecting the links throws, this empty object is returned and the window opens
            // with host data only.
            InterferLinkData data = new InterferLinkData();

            List<LinkedDocRef> linkRefs;
            try
            {
                linkRefs = LinkTree.Collect(doc, null);
            }
            catch
            {
                return data;
            }

            // one key per link doc
            List<string> tags = InterferRunHandler.BuildLinkKeys(linkRefs);

            // index every existing CategoryNode / FamilyNode / TypeNode by its name path so new nodes
            // from links hang under the right parents instead of duplicating them
            Dictionary<string, CategoryNode> catByName = new Dictionary<string, CategoryNode>(StringComparer.Ordinal);
            Dictionary<string, FamilyNode> famByName = new Dictionary<string, FamilyNode>(StringComparer.Ordinal);
            Dictionary<string, TypeNode> typByName = new Dictionary<string, TypeNode>(StringComparer.Ordinal);
            // When names repeat, the first node met wins. Keys join names with IdGroups.Separator,
            // e.g. category, family and type names joined into one string for a type.
            foreach (CategoryNode cat in tree)
            {
                if (!catByName.ContainsKey(cat.CategoryName))
                {
                    catByName[cat.CategoryName] = cat;
                }
                foreach (FamilyNode fam in cat.Families)
                {
                    string catFamKey = cat.CategoryName + IdGroups.Separator + fam.FamilyName;
                    if (!famByName.ContainsKey(catFamKey))
                    {
                        famByName[catFamKey] = fam;
                    }
                    foreach (TypeNode typ in fam.Types)
                    {
                        string fullTypeKey = catFamKey + IdGroups.Separator + typ.TypeName;
                        if (!typByName.ContainsKey(fullTypeKey))
                        {
                            typByName[fullTypeKey] = typ;
                        }
                    }
                }
            }

            // Nodes created from links only, shared across all links so a second link with the
            // same names reuses them instead of duplicating them.
            Dictionary<string, CategoryNode> newCats = new Dictionary<string, CategoryNode>(StringComparer.Ordinal);
            Dictionary<string, FamilyNode> newFams = new Dictionary<string, FamilyNode>(StringComparer.Ordinal);
            Dictionary<string, TypeNode> newTyps = new Dictionary<string, TypeNode>(StringComparer.Ordinal);

            for (int lk = 0; lk < linkRefs.Count; lk++)
            {
                Document ldoc = linkRefs[lk].Document;
                if (ldoc == null || !ldoc.IsValidObject)
                {
                    continue;
                }
                // The name cache is passed to NamesOf and is fresh per linked document.
                Dictionary<int, Tuple<string, string>> nameCache = new Dictionary<int, Tuple<string, string>>();
                // A document counts toward Files only if at least one of its elements was
                // recorded.
                bool contributed = false;
                try
                {
                    foreach (Element e in new FilteredElementCollector(ldoc)
                        .WhereElementIsNotElementType()
                        .WhereElementIsViewIndependent())
                    {
                        // Nested link and import instances are not treated as elements of the
                        // link.
                        if (e is RevitLinkInstance || e is ImportInstance)
                        {
                            continue;
                        }
                        // only model categories
                        try
                        {
                            // Reading the category can throw; such elements are skipped like
                            // non-model ones.
                            if (e.Category == null || e.Category.CategoryType != CategoryType.Model)
                            {
                                continue;
                            }
                        }
                        catch
                        {
                            continue;
                        }
                        var names = ElementDataService.NamesOf(ldoc, e, nameCache);
                        if (names == null)
                        {
                            continue;
                        }
                        string catName = names.Item1;
                        string famName = names.Item2;
                        string typName = names.Item3;

                        string key = catName + IdGroups.Separator + famName;
                        string fullKey = key + IdGroups.Separator + typName;

                        TypeNode? typNode;
                        // Three cases: a type already in the host tree only gets its Extra count
                        // raised; a link-only type created earlier is reused; otherwise a new type
                        // is built, along with its family and category when they are missing too.
                        if (typByName.TryGetValue(fullKey, out typNode))
                        {
                            int ec;
                            // A missing entry leaves ec at 0, so the first hit stores 1.
                            data.Extra.TryGetValue(typNode, out ec);
                            data.Extra[typNode] = ec + 1;
                        }
                        else if (!newTyps.TryGetValue(fullKey, out typNode))
                        {
                            FamilyNode? famNode;
                            if (!famByName.TryGetValue(key, out famNode) && !newFams.TryGetValue(key, out famNode))
                            {
                                CategoryNode? catNode;
                                if (!catByName.TryGetValue(catName, out catNode) && !newCats.TryGetValue(catName, out catNode))
                                {
                                    // A new category is reported as a level-0 part.
                                    newCats[catName] = catNode = new CategoryNode(nextNodeId--, catName);
                                    data.Parts.Add(new InterferLinkPart { Level = 0, Category = catNode });
                                }
                                // hang the brand-new family under its category
                                newFams[key] = famNode = new FamilyNode(famName, catNode);
                                // A link-only category takes the new family directly into its
                                // Families list; a host category is left unchanged here, and the
                                // family is reported as a level-1 part instead.
                                if (newCats.ContainsKey(catName))
                                {
                                    catNode.Families.Add(famNode);
                                }
                                else
                                {
                                    data.Parts.Add(new InterferLinkPart { Level = 1, Category = catNode, Family = famNode });
                                }
                            }
                            // hang the brand-new type under its family
                            newTyps[fullKey] = typNode = new TypeNode(nextNodeId--, typName, famNode);
                            // Same split for types: a link-only family holds the type in its Types
                            // list, a host family gets a level-2 part.
                            if (newFams.ContainsKey(key))
                            {
                                famNode.Types.Add(typNode);
                            }
                            else
                            {
                                data.Parts.Add(new InterferLinkPart { Level = 2, Family = famNode, Type = typNode });
                            }
                            // Placeholder entry, removed again once all links are scanned.
                            data.Extra[typNode] = 0;
                        }
                        // Only link-only types count their elements in Count; e.g. two link walls
                        // of an existing host type raise Extra to 2, while two of a new type raise
                        // Count to 2.
                        if (newTyps.ContainsKey(fullKey))
                        {
                            typNode.Count += 1;
                        }

                        Dictionary<string, List<ElementId>> inner;
                        // LinkIds maps type node to link key to element ids, so the same type can
                        // hold ids from several links.
                        if (!data.LinkIds.TryGetValue(typNode, out inner))
                        {
                            data.LinkIds[typNode] = inner = new Dictionary<string, List<ElementId>>(StringComparer.Ordinal);
                        }
                        List<ElementId> idList;
                        if (!inner.TryGetValue(tags[lk], out idList))
                        {
                            inner[tags[lk]] = idList = new List<ElementId>();
                        }
                        idList.Add(e.Id);

                        // Total of linked elements recorded, across all links and both kinds of
                        // type.
                        data.Count += 1;
                        contributed = true;
                    }
                }
                catch
                {
                }
                if (contributed)
                {
                    data.Files += 1;
                }
            }

            // Extra only holds counts for types that already existed in the host tree
            foreach (TypeNode tn in newTyps.Values)
            {
                // Removes the placeholder entries set when each new type was created.
                data.Extra.Remove(tn);
            }

            return data;
        }
    }
}
