/*
 * Builds Revit parameter filters, one for each distinct value that a selected parameter takes on
 * elements visible in the target views, and optionally in loaded links. CreateParameterFilters
 * drives the work: it resolves one filterable parameter id shared by the chosen categories,
 * narrows those categories, and gathers candidate values from host elements through
 * CollectMatchingElements and from link elements through CollectLinkedMatches. Both collectors use
 * the ViewContext list from BuildViewContexts, so each view's visibility check is set up once for
 * every parameter. Results go into the shared filterDefinitions list, and problems are reported
 * through AddNote rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Failures;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO
{
    /// <summary>
    /// IExternalEventHandler: creates parameter filters.
    /// </summary>
    public partial class FilterCreationHandler : IExternalEventHandler
    {
        /// <summary>
        /// Collect the distinct documents of all loaded links.
        /// </summary>
        private static List<Document> GetLinkedDocuments(Document doc)
        {
            var linkedDocs = new List<Document>();
            // Several RevitLinkInstance elements can point at the same link document, so each
            // document is added only once, compared with Equals. Unloaded links return null from
            // GetLinkDocument and are skipped.
            foreach (var link in new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>())
            {
                var linkDoc = link.GetLinkDocument();
                if (linkDoc != null && linkedDocs.All(d => !d.Equals(linkDoc)))
                    linkedDocs.Add(linkDoc);
            }
            return linkedDocs;
        }

        /// <summary>
        /// Collect visible, non-template views to scan over.
        /// </summary>
        private List<ViewContext> BuildViewContexts(Document doc)
        {
            var distinctViews = new List<View>();
            // A selected id that is not a View, or is a view template, is ignored. A view selected
            // twice is kept once by comparing ids.
            if (TargetViewIds != null)
            {
                // Grab selected views
                foreach (var vid in TargetViewIds)
                {
                    var el = doc.GetElement(vid);
                    if (el is View selectedView && !selectedView.IsTemplate)
                    {
                        if (!distinctViews.Any(v => v.Id == selectedView.Id))
                            distinctViews.Add(selectedView);
                    }
                }
            }
            // Falls back to the active view when nothing usable was selected, for example when
            // TargetViewIds is null or holds only templates. The list stays empty only if
            // ActiveView is also null.
            if (distinctViews.Count == 0 && doc.ActiveView != null)
                distinctViews.Add(doc.ActiveView);

            var foundViews = new List<ViewContext>();
            foreach (var view in distinctViews)
            {
                // A view whose ViewVisibilityFilter constructor throws is left out, so a bad view
                // does not stop the others from being scanned.
                try
                {
                    foundViews.Add(new ViewContext
                    {
                        view = view,
                        options = new ViewVisibilityFilter(doc, view),
                    });
                }
                catch { }
            }
            return foundViews;
        }

        /// <summary>
        /// Collect host elements visible in the target views.
        /// </summary>
        private static IList<Element> CollectMatchingElements(Document doc,
            ElementFilter filters,
            List<ViewContext> views)
        {
            var elements = new List<Element>();
            var seenElements = new HashSet<ElementId>();
            bool usedView = false;
            // An element visible in more than one view is added once, because seenElements.Add
            // returns false for an id it already holds. The result keeps the order in which each
            // element was first seen.
            foreach (var v in views)
            {
                try
                {
                    QUANOVIO.Shared.LevelLookup.UseView(v.view);
                    // The view-scoped collector narrows elements by view. IsElementVisible then
                    // applies the extra visibility check from the view's ViewVisibilityFilter.
                    var viewElements = new FilteredElementCollector(doc, v.view.Id)
                    .WherePasses(filters)
                    .WhereElementIsNotElementType();
                    foreach (var element in viewElements)
                    {
                        if (!v.options.IsElementVisible(element)) continue;
                        {
                            if (seenElements.Add(element.Id))
                                elements.Add(element);
                        }
                    }
                    // Set only after a view has been scanned without throwing. A view that fails
                    // partway may still have added some elements.
                    usedView = true;
                }
                catch { }
            }
            // When the views list is empty or every view threw, the whole document is scanned with
            // no visibility check. The scan then returns every non-type element that passes the
            // filter.
            if (!usedView)
            {
                return new FilteredElementCollector(doc).WherePasses(filters).WhereElementIsNotElementType().ToElements();
            }
            return elements;
        }

        /// <summary>
        /// Collect link elements using visibility and bbox check.
        /// </summary>
        private static List<KeyValuePair<Document, List<Element>>> CollectLinkedMatches(Document doc,
            ICollection<ElementId> categoryIds,
            List<ViewContext> views)
        {
            // Elements are grouped by link document and keyed by element id. Seeing the same
            // linked element through several views or several instances of one link therefore
            // keeps a single entry, and the entry found last replaces the earlier ones.
            var instancesByDocument = new Dictionary<Document, Dictionary<ElementId, Element>>();
            List<RevitLinkInstance> links;
            try
            {
                links = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .ToList();
            }
            catch
            {
                return new List<KeyValuePair<Document, List<Element>>>();
            }
            foreach (var link in links)
            {
                Document linkDoc = null;
                try
                {
                    linkDoc = link.GetLinkDocument();
                }
                catch { }
                if (linkDoc == null) continue;

                // The transform stays null if GetTotalTransform throws, and null is still passed
                // to CreateVisibilityFilter.
                Transform linkTransform = null;
                try
                {
                    linkTransform = link.GetTotalTransform();
                }
                catch { }

                foreach (var bucket in views)
                {
                    try
                    {
                        // Links hidden in this view are skipped before any linked elements are
                        // read.
                        if (!bucket.options.IsLinkVisible(link)) continue;
                        QUANOVIO.Shared.LevelLookup.UseView(bucket.view);

                        var placement = bucket.options.CreateVisibilityFilter(linkTransform, linkDoc);
                        var categoryFilter = new FilteredElementCollector(linkDoc)
                            .WherePasses(new ElementMulticategoryFilter(categoryIds))
                            .WhereElementIsNotElementType();
                        // With an outline, only linked elements whose bounding box intersects it
                        // are kept. Without one, every element in the categories is passed on to
                        // the per-element IsVisible check.
                        if (placement.Outline != null)
                        {
                            categoryFilter = categoryFilter.WherePasses(new BoundingBoxIntersectsFilter(placement.Outline));
                        }
                        if (!instancesByDocument.TryGetValue(linkDoc, out var bestElements))
                        {
                            bestElements = new Dictionary<ElementId, Element>();
                            instancesByDocument[linkDoc] = bestElements;
                        }

                        foreach (var element in categoryFilter)
                        {
                            Category category = null;
                            // Category is read inside its own try, so an element whose Category
                            // getter throws is checked with a null category instead of ending the
                            // view's scan.
                            try { category = element.Category; } catch { }
                            if (!placement.IsVisible(element, category)) continue;
                            bestElements[element.Id] = element;
                        }
                    }
                    catch { }
                }
            }
            // Flattens each document's map into a list of elements. One pair is returned per link
            // document that had at least one view processed, even if its list is empty.
            return instancesByDocument.Select(valueTuple => new KeyValuePair<Document, List<Element>>(valueTuple.Key, valueTuple.Value.Values.ToList())).ToList();
        }

        /// <summary>
        /// For each selected parameter, produce a filter candidate.
        /// </summary>
        private void CreateParameterFilters(Document doc, List<ElementId> categoryIds)
        {
            // The views are built once and reused for every selected parameter.
            var views = BuildViewContexts(doc);
            foreach (var paramDisplay in SelectedParameters)
            {
                try
                {
                    var commonCategoryIds = new List<ElementId>();
                    var parameterDef = ElementId.InvalidElementId;
                    var fallbackParameters = new Dictionary<ElementId, ElementId>();
                    // Looks up the filterable parameter id for each category on its own. A
                    // category with no match, or one whose lookup throws, has no entry in
                    // fallbackParameters.
                    foreach (var categoryId in categoryIds)
                    {
                        try
                        {
                            var parameterElementId = FindFilterableParameterId(doc, categoryId, paramDisplay);

                            if (parameterElementId == null || parameterElementId == ElementId.InvalidElementId)
                            {
                                continue;
                            }

                            fallbackParameters[categoryId] = parameterElementId;
                        }
                        catch { }
                    }
                    if (fallbackParameters.Count > 0)
                    {
                        // Chooses the parameter id shared by the most categories. For example, if
                        // categories A and B map to id 100 and C maps to 200, the group for 100
                        // has two entries, so 100 is chosen, A and B become common, and C gets a
                        // "different type" note. On a tie, the group enumerated first wins.
                        parameterDef = fallbackParameters
                            .GroupBy(pair => pair.Value.Value)
                            .OrderByDescending(group => group.Count())
                            .First()
                            .First().Value;

                        foreach (var item in fallbackParameters)
                        {
                            if (ToLongId(item.Value) == ToLongId(parameterDef))
                            {
                                commonCategoryIds.Add(item.Key);
                            }
                            else
                            {
                                string categoryName = null;
                                try { categoryName = Category.GetCategory(doc, item.Key)?.Name; } catch { }
                                AddNote(Shared.Lang.T((categoryName ?? item.Key.ToString()) + " : " + paramDisplay + "のタイプが異なります",
                                    (categoryName ?? item.Key.ToString()) + " : " + paramDisplay + " has a different type"));
                            }
                        }
                    }

                    // This fallback runs only when no category produced an id. It samples up to 10
                    // non-type elements per category, first from the host and then from each link
                    // document when IncludeLinks is set. It stops at the first document that
                    // yields any elements, and passes that sample to FindParameterIdForElements.
                    if (parameterDef == ElementId.InvalidElementId)
                    {
                        var parameterElements = new List<Element>();
                        var sampleDocs = new List<Document> { doc };

                        if (IncludeLinks)
                        {
                            sampleDocs.AddRange(GetLinkedDocuments(doc));
                        }

                        foreach (var sampleDoc in sampleDocs)
                        {
                            foreach (var categoryId in categoryIds)
                            {
                                try
                                {
                                    parameterElements.AddRange(
                                        new FilteredElementCollector(sampleDoc)
                                        .OfCategoryId(categoryId)
                                        .WhereElementIsNotElementType()
                                        .Take(10));
                                }
                                catch { }
                            }
                            if (parameterElements.Count > 0)
                                break;
                        }
                        parameterDef = FindParameterIdForElements(doc, paramDisplay, parameterElements);
                        if (parameterDef != null && parameterDef != ElementId.InvalidElementId)
                        {
                            foreach (var categoryId in categoryIds)
                            {
                                try
                                {
                                    // Each category is checked alone, so a category is common only
                                    // if the fallback id is filterable for that single category.
                                    var paramToCat = ParameterFilterUtilities.GetFilterableParametersInCommon(doc, new List<ElementId> { categoryId });
                                    if (paramToCat != null && paramToCat.Contains(parameterDef))
                                    {
                                        commonCategoryIds.Add(categoryId);
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    // No usable id or no common category means no filters for this parameter. The
                    // note is added only when paramDisplay is not already in seenNames.
                    if (parameterDef == null || parameterDef == ElementId.InvalidElementId || commonCategoryIds.Count == 0)
                    {
                        if (!seenNames.Contains(paramDisplay))
                            AddNote(Shared.Lang.T(
                                "パラメータ「" + paramDisplay + "」が共通で使える状態ではありません\nホストまたはフィルター対象リンク内の各フィルター対象要素を包括的に調べて\n発見できなかったので、これがプロジェクトに存在しないと判断しました",
                                "パラメータ「" + paramDisplay + "」 cannot be found in a filterable host or a linked filterable element."));

                        continue;
                    }

                    // Categories that already got a "different type" note are in
                    // fallbackParameters and are skipped here. Only categories with no resolved id
                    // at all get this note.
                    foreach (var categoryId in categoryIds)
                    {
                        if (!commonCategoryIds.Contains(categoryId) && !fallbackParameters.ContainsKey(categoryId))
                        {
                            string categoryName = null;
                            try { categoryName = Category.GetCategory(doc, categoryId)?.Name; } catch { }
                            AddNote(Shared.Lang.T((categoryName ?? categoryId.ToString()) + "にパラメータ「" + paramDisplay + "」が共通に存在しません",
                                (categoryName ?? categoryId.ToString()) + " cannot look for '" + paramDisplay + "'"));
                        }
                    }

                    // HasMatchingElement narrows the common categories further. If none are left,
                    // no filters are made for this parameter.
                    commonCategoryIds = HasMatchingElement(doc, commonCategoryIds, parameterDef, paramDisplay);

                    if (commonCategoryIds.Count == 0) continue;

                    var categoryFilter = new ElementMulticategoryFilter(commonCategoryIds);
                    var candidateElements = CollectMatchingElements(doc, categoryFilter, views);
                    // Host candidate values come first. A linked value is added only if no
                    // existing candidate has the same DisplayValue, so host values win on
                    // duplicates.
                    var candidates = CollectParameterValues(doc, candidateElements, paramDisplay);

                    if (IncludeLinks)
                    {
                        var linkedElements = CollectLinkedMatches(doc, commonCategoryIds, views);
                        foreach (var kvp in linkedElements)
                        {
                            // A link document whose values cannot be read is skipped, and the
                            // others still contribute.
                            try
                            {
                                var linkedCandidates = CollectParameterValues(kvp.Key, kvp.Value, paramDisplay);
                                foreach (var lc in linkedCandidates)
                                {
                                    if (!candidates.Any(selectionFilter => selectionFilter.DisplayValue == lc.DisplayValue))
                                        candidates.Add(lc);
                                }
                            }
                            catch (Exception) { }
                        }
                    }

                    if (candidates.Count == 0) continue;

                    // Filters are produced in DisplayValue order. Blank or whitespace-only values
                    // are skipped, because no rule or name is built from them.
                    foreach (var candidate in candidates.OrderBy(c => c.DisplayValue))
                    {
                        if (string.IsNullOrWhiteSpace(candidate.DisplayValue))
                            continue;
                        try
                        {
                            // The contains comparison is used only when UseContains is set and the
                            // value is stored as text. Numbers, ids and other storage types keep
                            // exact matching.
                            var useContainsIfText = UseContains && candidate.StorageType == StorageType.String;
                            var rule = CreateValueRule(parameterDef, candidate, UseNotEquals, useContainsIfText);
                            if (rule == null) continue;

                            // The value and the parameter name are both passed through
                            // SanitizeName before being put together into the filter name.
                            var cleanValue = SanitizeName(candidate.DisplayValue);
                            var cleanParam = SanitizeName(paramDisplay);
                            string ruleName = "パラメータ「" + cleanParam + "」 " + BuildRuleLabel(cleanValue, UseNotEquals, useContainsIfText);

                            // Every filter made for this parameter uses the same commonCategoryIds
                            // list object as its category set.
                            filterDefinitions.Add(new PendingFilter
                            {
                                name = ruleName,
                                elementIds = commonCategoryIds,
                                filter = new ElementParameterFilter(rule),
                            });
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
