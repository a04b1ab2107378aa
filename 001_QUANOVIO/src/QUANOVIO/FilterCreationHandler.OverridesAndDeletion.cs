/*
 * Finds, reuses, styles and deletes Revit parameter filters for FilterCreationHandler.
 * FindMatchingFilter compares filters by a canonical text from DescribeElementFilter,
 * DescribeLogicalFilter and DescribeFilter, in which category-only parts are left out and child
 * order does not matter, and then settles the category set separately. FindFilterOverrides and
 * ApplyFilterOverride read and write per-view graphic overrides, using solid-fill foreground
 * patterns in a given color. DeleteSelectedFilters and DeleteUnusedFilters remove filters in their
 * own transactions, keep documentFilterCache and the stored ids in step, and report through
 * message boxes. When FilterElementsByName is non-null, lookups use it, OverridesByElementId and
 * LastElementId as caches instead of scanning the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using QUANOVIO.Shared;

namespace QUANOVIO
{
    public partial class FilterCreationHandler : IExternalEventHandler
    {
        /// <summary>
        /// Looks for an existing filter that can stand in for a new one: same base name, same
        /// canonical rule text, and categories that match exactly, cover the request, or can be
        /// widened to it. Returns null when nothing fits or the requested filter cannot be
        /// described.
        /// </summary>
        private static ParameterFilterElement FindMatchingFilter(Document document, string name, List<ElementId> categoryIds, ElementFilter filter)
        {
            string key;
            try
            {
                // The key is "" for no filter or a category-only filter, because categories are
                // compared in the passes below rather than in the text. Any exception while
                // describing means no match is attempted.
                key = filter == null || IsCategoryOnlyFilter(filter) ? "" : DescribeElementFilter(filter);
            }
            catch
            {
                return null;
            }

            // A null description means the filter has a part DescribeElementFilter cannot express,
            // so it can never equal a candidate's text.
            if (key == null) return null;
            // Categories are compared as sets of long ids, so order and duplicates in categoryIds
            // do not matter.
            HashSet<long> categorySet = new HashSet<long>(categoryIds.Select(ToLongId));
            IEnumerable<ParameterFilterElement> candidates;
            // Without the name index every ParameterFilterElement in the document is a candidate;
            // the name test below narrows them either way.
            if (FilterElementsByName == null)
            {
                candidates =
                    (from ParameterFilterElement f
                        in new FilteredElementCollector(document).OfClass(typeof(ParameterFilterElement))
                        select f);
            }
            else
            {
                // An index entry qualifies when its key equals name, or starts with name and
                // reduces to name once ValidNameRegex replacements are applied and trailing
                // whitespace is trimmed.
                candidates = FilterElementsByName.Where((KeyValuePair<string, List<ParameterFilterElement>> f) => f.Key == name || f.Key.StartsWith(name, StringComparison.Ordinal) && ValidNameRegex.Replace(f.Key, Resources.Strings.p()).TrimEnd() == name)
                    .SelectMany((KeyValuePair<string, List<ParameterFilterElement>> f) => f.Value);
            }

            List<ParameterFilterElement> matches = candidates.Where(delegate(ParameterFilterElement candidate)
            {
                string candidateName = candidate.Name;
                // The first part is true only when the names are equal. A longer name also
                // qualifies if it passes IsValidName and reduces to name by the same
                // regex-and-trim rule used for the index.
                if (!(candidateName != name) || (candidateName.StartsWith(name, StringComparison.Ordinal) && IsValidName(candidateName) && ValidNameRegex.Replace(candidateName, Resources.Strings.p()).TrimEnd() == name))
                {
                    try
                    {
                        // Only candidates whose canonical text equals the key survive; a candidate
                        // that throws while being described is dropped.
                        if (DescribeFilter(candidate) == key) return true;
                    }
                    catch
                    {
                    }
                }

                return false;
            }).ToList();
            // Three passes follow, from most to least exact, so an existing filter is changed only
            // when no filter fits as it is.
            if (matches.Count == 0) return null;
            // First pass: categories equal to the request. For a request of ids 10 and 20, a
            // candidate with exactly 10 and 20 is returned here.
            foreach (ParameterFilterElement match in matches)
            {
                try
                {
                    ICollection<ElementId> categories = match.GetCategories();
                    if (categories != null && categorySet.SetEquals(categories.Select(ToLongId)))
                    {
                        return match;
                    }
                }
                catch
                {
                }
            }

            // Second pass: the candidate already covers every requested category. A candidate with
            // 10, 20 and 30 matches a request for 10 and 20 and is returned unchanged.
            foreach (ParameterFilterElement match in matches)
            {
                try
                {
                    ICollection<ElementId> categories = match.GetCategories();
                    if (categories != null && categorySet.IsSubsetOf(categories.Select(ToLongId)))
                    {
                        return match;
                    }
                }
                catch
                {
                }
            }

            // Last pass widens the first candidate that accepts it. A candidate with only 10 gets
            // 20 appended and is returned; if SetCategories throws, the next candidate is tried.
            foreach (ParameterFilterElement match in matches)
            {
                try
                {
                    List<ElementId> mergedCategories = new List<ElementId>(match.GetCategories());
                    HashSet<long> mergedSet = new HashSet<long>(mergedCategories.Select(ToLongId));
                    foreach (ElementId categoryId in categoryIds)
                    {
                        // HashSet.Add returns false for ids already present, so each missing
                        // category is appended once and existing ones keep their order.
                        if (mergedSet.Add(ToLongId(categoryId)))
                        {
                            mergedCategories.Add(categoryId);
                        }
                    }

                    // This changes the document, so the caller must have a transaction open.
                    match.SetCategories(mergedCategories);
                    return match;
                }
                catch
                {
                }
            }

            // Reached when no filter matched, or every widening attempt failed.
            return null;
        }

        /// <summary>
        /// Returns the graphic overrides some non-template view applies for the filter, or null
        /// when no view uses it or reading fails.
        /// </summary>
        private static OverrideGraphicSettings FindFilterOverrides(Document document, ElementId filterId)
        {
            // With the name index present, overrides for all filters are gathered once into
            // OverridesByElementId and later calls only look them up.
            if (FilterElementsByName != null)
            {
                if (OverridesByElementId == null)
                {
                    // The map is built while null; later calls reuse it as built.
                    OverridesByElementId = new Dictionary<long, OverrideGraphicSettings>();
                    try
                    {
                        foreach (View view in from View v in new FilteredElementCollector(document).OfClass(typeof(View))
                            where !v.IsTemplate
                            select v)
                        {
                            ICollection<ElementId> filters;
                            try
                            {
                                filters = view.GetFilters();
                            }
                            catch
                            {
                                continue;
                            }

                            // Views whose filters cannot be read, or return null, are skipped.
                            if (filters == null) continue;
                            foreach (ElementId viewFilterId in filters)
                            {
                                long key = ToLongId(viewFilterId);
                                // When several views use the same filter, the first view scanned
                                // supplies its overrides.
                                if (!OverridesByElementId.ContainsKey(key))
                                {
                                    try
                                    {
                                        OverridesByElementId[key] = view.GetFilterOverrides(viewFilterId);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // A filter used by no scanned view, or whose overrides could not be read, gives
                // null.
                if (!OverridesByElementId.TryGetValue(ToLongId(filterId), out var overrides))
                {
                    return null;
                }

                return overrides;
            }

            // Without the index, views are scanned on every call and the first view containing the
            // filter supplies the overrides. Any exception ends the scan with null.
            try
            {
                foreach (View view in from View v in new FilteredElementCollector(document).OfClass(typeof(View))
                    where !v.IsTemplate
                    select v)
                {
                    ICollection<ElementId> viewFilters;
                    try
                    {
                        viewFilters = view.GetFilters();
                    }
                    catch
                    {
                        continue;
                    }

                    if (viewFilters != null && viewFilters.Contains(filterId))
                    {
                        return view.GetFilterOverrides(filterId);
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Adds the filter to the view when absent, makes it visible, and replaces its overrides
        /// with a solid foreground fill in color on both surface and cut faces. Revit allows these
        /// view changes only inside an open transaction, which this method does not start.
        /// </summary>
        private void ApplyFilterOverride(View view, ElementId filterId, Color color)
        {
            if (!view.GetFilters().Contains(filterId))
            {
                view.AddFilter(filterId);
            }

            view.SetFilterVisibility(filterId, visible: true);
            OverrideGraphicSettings overrides = new OverrideGraphicSettings();
            // LastElementId holds the solid fill pattern found earlier, so the pattern search runs
            // once while caching is on.
            ElementId solidFillId = LastElementId;
            if (solidFillId == null)
            {
                // The first fill pattern whose pattern is a solid fill is used; if the document
                // has none, InvalidElementId is kept.
                solidFillId = (from FillPatternElement f in new FilteredElementCollector(view.Document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                        where f.GetFillPattern().IsSolidFill
                        select f)
                    .FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
                if (FilterElementsByName != null)
                {
                    // The result, including InvalidElementId, is cached only when
                    // FilterElementsByName is non-null, so with no solid fill the search is not
                    // repeated.
                    LastElementId = solidFillId;
                }
            }

            // Without a solid fill no pattern or color is set, and the filter gets an empty
            // OverrideGraphicSettings.
            if (solidFillId != ElementId.InvalidElementId)
            {
                overrides.SetSurfaceForegroundPatternId(solidFillId);
                overrides.SetSurfaceForegroundPatternColor(color);
                overrides.SetCutForegroundPatternId(solidFillId);
                overrides.SetCutForegroundPatternColor(color);
            }

            // The new settings replace whatever overrides the view held for this filter, not only
            // the pattern parts.
            view.SetFilterOverrides(filterId, overrides);
        }

        /// <summary>
        /// Deletes the filters chosen for deletion in one transaction, removing them from
        /// non-template views first, then clears the selection and reports how many were deleted.
        /// </summary>
        private void DeleteSelectedFilters(Document document)
        {
            // The list form wins: null and invalid ids are dropped and duplicates removed, so each
            // filter is deleted at most once.
            List<ElementId> filterIds = ((FilterIdsToDelete != null && FilterIdsToDelete.Count > 0)
                ? (from f in FilterIdsToDelete.Where((ElementId f) => f != null && f != ElementId.InvalidElementId)
                    .Distinct()
                    select f).ToList()
                : new List<ElementId>());
            // The single FilterIdToDelete is used only when the list gives no usable id.
            if (filterIds.Count == 0 && FilterIdToDelete != null && FilterIdToDelete != ElementId.InvalidElementId)
            {
                filterIds.Add(FilterIdToDelete);
            }

            // With nothing to delete the user is told so and no transaction is started.
            if (filterIds.Count == 0)
            {
                Msg.Show(ParentWindow, Lang.T("GHI ĐÈ: Chưa có filter nào được chọn để xóa.", "OVERRIDE: No filter has been selected to delete."), Lang.T("XÓA FILTER", "DELETE FILTER"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            using Transaction transaction = new Transaction(document, "XOA 1 PARAMETER FILTER");
            transaction.Start();
            try
            {
                List<View> views = (from View v in new FilteredElementCollector(document).OfClass(typeof(View))
                    where !v.IsTemplate
                    select v).ToList();
                // The document key selects this document's entry in documentFilterCache.
                string owner = GetDocumentKey(document);
                int deletedCount = 0;
                foreach (ElementId filterId in filterIds)
                {
                    // Each filter is taken off every non-template view before deletion; a view
                    // that cannot be read or changed is skipped.
                    foreach (View view in views)
                    {
                        try
                        {
                            if (view.GetFilters().Contains(filterId))
                            {
                                view.RemoveFilter(filterId);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // A failed delete is skipped silently. deletedCount counts only successful deletions
                    // and feeds the message below.
                    try
                    {
                        document.Delete(filterId);
                        // The cached id list is updated and saved after each deletion, and only
                        // for documents that already have a cache entry.
                        if (documentFilterCache.ContainsKey(owner))
                        {
                            documentFilterCache[owner].Remove(filterId);
                            SaveStoredIds(document, owner);
                        }

                        deletedCount++;
                    }
                    catch
                    {
                    }
                }

                // After commit the selection fields are cleared and the callback gets an empty
                // list.
                TxCheck.CommitOrThrow(transaction);
                FilterIdsToDelete = null;
                FilterIdToDelete = null;
                this.completionCallback?.Invoke(new List<string>());
                // Exactly one deletion uses its own message; any other count, including zero, uses
                // the count-prefixed message.
                string message = deletedCount != 1
                    ? Lang.T($"{deletedCount}{Resources.Strings.CF()}", $"{deletedCount}{Resources.Strings.Cf()}")
                    : Lang.T(Resources.Strings.CG(), Resources.Strings.Cg());
                Msg.Show(ParentWindow, message, Lang.T("HOÀN THÀNH", "COMPLETED"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception outside the per-view and per-filter guards, including a failed
                // commit, rolls back every deletion in this call.
                TxCheck.RollBackIfOpen(transaction);
                Msg.Show(ParentWindow, Lang.T("Lỗi xóa filter: " + ex.Message, "Filter deletion error: " + ex.Message), Lang.T("LỖI", "ERROR"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Lists the parameter filters no view uses, lets the user pick and confirm some, deletes
        /// them in one transaction, and reports deletions and failures.
        /// </summary>
        private void DeleteUnusedFilters(Document document)
        {
            try
            {
                List<ParameterFilterElement> allFilters = (from ParameterFilterElement f in new FilteredElementCollector(document).OfClass(typeof(ParameterFilterElement))
                    select f).ToList();
                // An empty project ends here with a message and no dialog.
                if (allFilters.Count == 0)
                {
                    Msg.Show(ParentWindow, Lang.T("Project hiện không có parameter filter nào để xóa.", "The current project has no parameter filters to delete."), Lang.T("XÓA FILTER", "DELETE FILTER"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Every filter id found on any view marks that filter as used. Templates are not
                // excluded here, so a filter used only by a view template is kept off the list.
                var excludedIds = new HashSet<ElementId>();
                int checkedViewCount = 0;
                foreach (View view in (from View v in new FilteredElementCollector(document).OfClass(typeof(View))
                    select v).ToList())
                {
                    try
                    {
                        ICollection<ElementId> filters = view.GetFilters();
                        // checkedViewCount counts only views whose filters could be read. It is shown to the
                        // user as the number of views checked.
                        checkedViewCount++;
                        if (filters == null) continue;
                        foreach (ElementId filterId in filters)
                        {
                            excludedIds.Add(filterId);
                        }
                    }
                    catch
                    {
                    }
                }

                // Unused filters are sorted by name, ignoring case under the current culture, for
                // the pick dialog.
                List<ParameterFilterElement> unusedFilters = allFilters.Where((ParameterFilterElement f) => !excludedIds.Contains(f.Id))
                    .OrderBy((ParameterFilterElement f) => f.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                // When every filter is in use, the user sees the filter and view counts and
                // nothing is deleted.
                if (unusedFilters.Count == 0)
                {
                    Msg.Show(ParentWindow,
                        Lang.T($"{Resources.Strings.CJ()}{allFilters.Count}{Resources.Strings.Cj()}{checkedViewCount}{Resources.Strings.CK()}",
                            $"{Resources.Strings.Ck()}{allFilters.Count}{Resources.Strings.CL()}{checkedViewCount}{Resources.Strings.Cl()}"),
                        Lang.T("HOÀN THÀNH", "COMPLETED"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string title = Lang.T("XÓA TOÀN BỘ PARAMETER FILTER", "DELETE ALL PARAMETER FILTERS");
                string prompt = Lang.T(
                    $"{Resources.Strings.CN()}{unusedFilters.Count}{Resources.Strings.Cn()}{allFilters.Count}{Resources.Strings.Cj()}{checkedViewCount}{Resources.Strings.CO()}",
                    $"{unusedFilters.Count}{Resources.Strings.Co()}{allFilters.Count}{Resources.Strings.CP()}{checkedViewCount}{Resources.Strings.Cp()}");
                // A null or empty pick means the dialog was cancelled or nothing chosen, and
                // nothing is deleted.
                List<ParameterFilterElement> picked = ShowPickDialog(title, prompt, unusedFilters, (ParameterFilterElement f) => f.Name, Lang.T("Chỉ hiển thị Parameter Filter có thể xóa an toàn.", "Showing only Parameter Filters that can be deleted safely."), true);
                if (picked == null || picked.Count == 0)
                {
                    return;
                }

                string confirmText = Lang.T(
                    $"{Resources.Strings.CR()}{picked.Count}{Resources.Strings.Cr()}",
                    $"{Resources.Strings.CS()}{picked.Count}{Resources.Strings.Cs()}");
                // Any answer other than Yes ends without changes.
                if (Msg.Show(ParentWindow, confirmText, Lang.T(Resources.Strings.CT(), Resources.Strings.Ct()), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                int deletedCount = 0;
                List<string> failures = new List<string>();
                string owner = GetDocumentKey(document);
                using (Transaction transaction = new Transaction(document, "XOA TOAN BO PARAMETER FILTER"))
                {
                    transaction.Start();
                    // A filter that fails to delete is recorded by name with its exception
                    // message, and the loop goes on, so the commit keeps the deletions that
                    // worked.
                    foreach (ParameterFilterElement filter in picked)
                    {
                        string name = filter.Name;
                        try
                        {
                            ElementId id = filter.Id;
                            // The id is read before Delete because the element cannot be queried
                            // once deleted.
                            document.Delete(id);
                            if (documentFilterCache.ContainsKey(owner))
                            {
                                documentFilterCache[owner].Remove(id);
                                SaveStoredIds(document, owner);
                            }

                            deletedCount++;
                        }
                        catch (Exception ex)
                        {
                            failures.Add(name + " - " + ex.Message);
                        }
                    }

                    // A failed commit throws to the outer catch, which shows the error message.
                    TxCheck.CommitOrThrow(transaction);
                }

                this.completionCallback?.Invoke(new List<string>());
                string message = Lang.T($"{deletedCount}{Resources.Strings.CV()}", $"{deletedCount}{Resources.Strings.Cf()}");
                // Failure details are appended only when at least one deletion failed, and the
                // icon turns to a warning.
                if (failures.Count > 0)
                {
                    message = message + Lang.T(
                        $"{Resources.Strings.Cv()}{failures.Count}{Resources.Strings.CW()}",
                        $"{Resources.Strings.Cw()}{failures.Count}{Resources.Strings.CX()}") + ReasonGroup.Text(failures, Resources.Strings.Cx(), 5);
                }

                Msg.Show(ParentWindow, message, Lang.T("HOÀN THÀNH", "COMPLETED"), MessageBoxButton.OK, failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Msg.Show(ParentWindow, Lang.T(Resources.Strings.CY() + ex.Message, "An error occurred when deleting all parameter filters: " + ex.Message), Lang.T("LỖI", "ERROR"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Gives the canonical text of a stored filter for comparison with FindMatchingFilter's
        /// key: null when the element is null or cannot be read, "" when it has no filter or only a
        /// category filter, or the DescribeElementFilter text otherwise.
        /// </summary>
        private static string DescribeFilter(ParameterFilterElement filterElement)
        {
            if (filterElement == null)
            {
                return null;
            }

            try
            {
                ElementFilter elementFilter;
                try
                {
                    elementFilter = filterElement.GetElementFilter();
                }
                catch
                {
                    return null;
                }

                return elementFilter == null || IsCategoryOnlyFilter(elementFilter) ? "" : DescribeElementFilter(elementFilter);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts an id to its 64-bit value for hashing and sorting; a null id maps to -1.
        /// </summary>
        private static long ToLongId(ElementId id)
        {
            if (id == null) return -1L;
            return id.Value;
        }

        /// <summary>
        /// Builds a canonical text for a filter tree so that equivalent filters give equal strings.
        /// Children and rules are sorted, so their order never changes the result. Any unsupported
        /// filter type or unreadable part gives null, which the callers treat as not comparable.
        /// </summary>
        private static string DescribeElementFilter(ElementFilter filter)
        {
            if (filter == null)
            {
                return "";
            }

            if (filter is LogicalAndFilter logicalAndFilter)
            {
                return DescribeLogicalFilter("AND", logicalAndFilter.GetFilters());
            }

            if (filter is LogicalOrFilter logicalOrFilter)
            {
                return DescribeLogicalFilter("OR", logicalOrFilter.GetFilters());
            }

            if (filter is ElementCategoryFilter elementCategoryFilter)
            {
                try
                {
                    // An inverted category filter is marked "NOT", so it never equals its
                    // non-inverted form.
                    return "CAT:" + (filter.Inverted ? "NOT" : Resources.Strings.p()) + ":" + ToLongId(elementCategoryFilter.CategoryId).ToString() + ")";
                }
                catch
                {
                    return null;
                }
            }

            if (filter is ElementMulticategoryFilter elementMulticategoryFilter)
            {
                try
                {
                    // Category ids are sorted numerically before joining, so ids 30 and 10 give
                    // "10|30" in either order.
                    IEnumerable<string> values = from categoryValue in (from categoryId in elementMulticategoryFilter.GetCategoryIds()
                            select ToLongId(categoryId)).OrderBy((long categoryValue) => categoryValue)
                        select categoryValue.ToString();
                    return "CATS:" + (filter.Inverted ? "NOT" : Resources.Strings.p()) + ":" + string.Join("|", values) + ")";
                }
                catch
                {
                    return null;
                }
            }

            if (filter is ElementIsElementTypeFilter)
            {
                return "IS_TYPE:" + (filter.Inverted ? "NOT" : Resources.Strings.p());
            }

            // A parameter filter is described by its rules, each through DescribeRule, and a
            // single rule that cannot be described makes the whole description null.
            if (filter is ElementParameterFilter elementParameterFilter)
            {
                List<string> ruleTexts = new List<string>();
                IList<FilterRule> rules;
                try
                {
                    rules = elementParameterFilter.GetRules();
                }
                catch
                {
                    return null;
                }

                if (rules == null)
                {
                    return null;
                }

                foreach (FilterRule rule in rules)
                {
                    string ruleText = DescribeRule(rule);
                    if (ruleText == null)
                    {
                        return null;
                    }

                    ruleTexts.Add(ruleText);
                }

                // Ordinal sorting makes the text independent of rule order.
                ruleTexts.Sort(StringComparer.Ordinal);
                return "PARM:" + (filter.Inverted ? "NOT" : Resources.Strings.p()) + ":" + string.Join(",", ruleTexts) + ")";
            }

            // Any other filter type is not supported and gives null.
            return null;
        }

        /// <summary>
        /// True only for a non-inverted category or multicategory filter. Inverted ones return
        /// false so they are described rather than left to the separate category comparison.
        /// </summary>
        private static bool IsCategoryOnlyFilter(ElementFilter filter)
        {
            if (filter == null) return false;
            try
            {
                if (filter.Inverted) return false;
                return filter is ElementCategoryFilter || filter is ElementMulticategoryFilter;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Describes an AND or OR of child filters. Under AND, category-only children are dropped
        /// because categories are compared separately; OR keeps every child, since dropping one
        /// would change which elements pass.
        /// </summary>
        private static string DescribeLogicalFilter(string kind, IList<ElementFilter> filters)
        {
            if (filters == null) return null;
            bool isAnd = kind == "AND";
            List<string> descriptions = new List<string>();
            foreach (ElementFilter child in filters)
            {
                if (isAnd && IsCategoryOnlyFilter(child))
                {
                    continue;
                }

                string description = DescribeElementFilter(child);
                if (description == null)
                {
                    return null;
                }

                descriptions.Add(description);
            }

            // An AND with no children left is "" and one with a single child collapses to that
            // child, so AND(category 10, parameter P) gives the same text as P alone.
            if (isAnd)
            {
                if (descriptions.Count == 0)
                {
                    return "";
                }

                if (descriptions.Count == 1)
                {
                    return descriptions[0];
                }
            }

            // Child texts are sorted ordinally, so child order does not change the result.
            descriptions.Sort(StringComparer.Ordinal);
            return kind + ":" + string.Join(",", descriptions) + ")";
        }
    }
}
