/*
 * Finds groups of view filters in the Revit document that count as duplicates, lets the user
 * choose which to remove, and then moves each chosen duplicate's per-view settings onto the filter
 * being kept before deleting the duplicate. Each filter becomes an entry holding its category ids,
 * a description key and its collected element ids. A union-find over the entry indexes merges
 * entries on three rules. Each resulting group keeps one filter and pairs every other member with
 * it. The selected pairs are processed inside a single transaction, and a summary is shown
 * afterwards.
 */
#nullable enable

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace QUANOVIO
{
    public partial class FilterCreationHandler : IExternalEventHandler
    {
        private void RemoveDuplicateFilters(Document doc)
        {
            try
            {
                List<ParameterFilterElement> filters = new FilteredElementCollector(doc)
                    .OfClass(typeof(ParameterFilterElement))
                    .Cast<ParameterFilterElement>()
                    .ToList();
                // With fewer than two filters there is nothing to compare, so the method shows a
                // message and returns before any further work.
                if (filters.Count < 2)
                {
                    Msg.Show(ParentWindow, Lang.T(Resources.Strings.cn(), Resources.Strings.cO()), Lang.T(Resources.Strings.Cd(), Resources.Strings.CE()), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var entries = new List<FilterEntry>(filters.Count);
                foreach (ParameterFilterElement filter in filters)
                {
                    // targetIds comes from CollectElementIds before the category lookup, so an
                    // entry has element ids even when reading its categories fails.
                    var entry = new FilterEntry { filterElement = filter, targetIds = CollectElementIds(doc, filter) };
                    try
                    {
                        ICollection<ElementId> categories = filter.GetCategories();
                        // A null category collection becomes an empty set. The catch below does
                        // the same when GetCategories throws, so every entry has a non-null
                        // sourceIds set for the subset test further down.
                        entry.sourceIds = categories == null ? new HashSet<long>() : new HashSet<long>(categories.Select(ToLongId));
                    }
                    catch
                    {
                        entry.sourceIds = new HashSet<long>();
                    }
                    entry.sourceLabel = DescribeFilter(filter);
                    // The key is built only when DescribeFilter returns non-null. The category ids
                    // are sorted before they are joined, so the order Revit returns them in does
                    // not matter. For example, categories {300, 100} with description D give the
                    // same key as {100, 300} with D.
                    entry.targetLabel = entry.sourceLabel == null
                        ? null
                        : Resources.Strings.co() + string.Join(Resources.Strings.T(), entry.sourceIds.OrderBy(DelegateCache.Instance.KeepLong)) + Resources.Strings.cP() + entry.sourceLabel;
                    entries.Add(entry);
                }

                // Entries matching the IsUnexcluded predicate are only reported in the messages
                // below. They still take part in grouping.
                List<FilterEntry> flaggedEntries = entries.Where(DelegateCache.Instance.IsUnexcluded).ToList();

                // Union-find parent array. Each index starts as its own root, and UnionSets links
                // two roots so that FindRoot later returns one shared root per group.
                int[] parents = new int[entries.Count];
                for (int i = 0; i < parents.Length; i++)
                {
                    parents[i] = i;
                }

                // The ordinal comparer makes keys merge only on an exact character match. Each
                // later entry with a seen key is joined to the first index that had it.
                var firstByKey = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < entries.Count; i++)
                {
                    string? key = entries[i].targetLabel;
                    if (key != null)
                    {
                        if (firstByKey.TryGetValue(key, out int first))
                        {
                            UnionSets(parents, first, i);
                        }
                        else
                        {
                            firstByKey[key] = i;
                        }
                    }
                }

                // Entries with the same non-empty element-id set are merged. The hash only picks a
                // bucket, and SetEquals confirms the match, so two different sets with the same
                // hash remain separate bucket members.
                var bucketsByHash = new Dictionary<long, List<int>>();
                for (int i = 0; i < entries.Count; i++)
                {
                    HashSet<long>? ids = entries[i].targetIds;
                    if (ids != null && ids.Count != 0)
                    {
                        long hash = ComputeSetHash(ids);
                        if (!bucketsByHash.TryGetValue(hash, out List<int>? bucket))
                        {
                            bucket = new List<int>();
                            bucketsByHash[hash] = bucket;
                        }
                        bool merged = false;
                        foreach (int other in bucket)
                        {
                            if (entries[other].targetIds.SetEquals(ids))
                            {
                                UnionSets(parents, other, i);
                                merged = true;
                                break;
                            }
                        }
                        // A merged entry is not added to the bucket, so each bucket holds one
                        // representative per distinct set. A later equal set then joins that
                        // representative's group.
                        if (!merged)
                        {
                            bucket.Add(i);
                        }
                    }
                }

                // Entries with no element ids fall under a third rule only when they also have a
                // description. Two of them merge when their descriptions match exactly and one
                // category set contains the other. Through union-find, a chain {A} ⊆ {A,B} ⊆
                // {A,B,C} ends up as a single group.
                var emptyIndexes = new List<int>();
                for (int i = 0; i < entries.Count; i++)
                {
                    if (entries[i].targetIds != null && entries[i].targetIds.Count == 0 && entries[i].sourceLabel != null)
                    {
                        emptyIndexes.Add(i);
                    }
                }
                for (int a = 0; a < emptyIndexes.Count; a++)
                {
                    for (int b = a + 1; b < emptyIndexes.Count; b++)
                    {
                        FilterEntry first = entries[emptyIndexes[a]];
                        FilterEntry second = entries[emptyIndexes[b]];
                        if (string.Equals(first.sourceLabel, second.sourceLabel, StringComparison.Ordinal))
                        {
                            if (first.sourceIds.IsSubsetOf(second.sourceIds) || second.sourceIds.IsSubsetOf(first.sourceIds))
                            {
                                UnionSets(parents, emptyIndexes[a], emptyIndexes[b]);
                            }
                        }
                    }
                }

                // Groups are keyed by root. Entries are added in index order, so each group lists
                // its members in the order the collector returned them.
                var groups = new Dictionary<int, List<FilterEntry>>();
                for (int i = 0; i < entries.Count; i++)
                {
                    int root = FindRoot(parents, i);
                    if (!groups.TryGetValue(root, out List<FilterEntry>? group))
                    {
                        group = new List<FilterEntry>();
                        groups[root] = group;
                    }
                    group.Add(entries[i]);
                }
                // The report is written before views are scanned and before any prompt, so it is
                // produced even when no duplicates are found.
                WriteFilterReport(entries, parents);

                var viewsByFilter = new Dictionary<ElementId, List<View>>();
                int viewCount = 0;
                // A view whose GetFilters call throws is skipped entirely. It is left out of
                // viewCount and out of the filter-to-views map.
                foreach (View view in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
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
                    viewCount++;
                    if (viewFilters != null)
                    {
                        foreach (ElementId filterId in viewFilters)
                        {
                            if (!viewsByFilter.TryGetValue(filterId, out List<View>? views))
                            {
                                views = new List<View>();
                                viewsByFilter[filterId] = views;
                            }
                            views.Add(view);
                        }
                    }
                }

                var pairs = new List<DuplicatePair>();
                foreach (List<FilterEntry> group in groups.Values)
                {
                    // A single-member group yields no pairs. A group of n yields n−1 pairs, each
                    // one pairing the first entry in the sort order (the keeper) with one other
                    // member.
                    if (group.Count >= 2)
                    {
                        List<FilterEntry> ordered = group
                            .OrderBy(DelegateCache.Instance.ScoreNameMatch)
                            .ThenBy(DelegateCache.Instance.ElementNameText, StringComparer.CurrentCulture)
                            .ToList();
                        FilterEntry keep = ordered[0];
                        for (int i = 1; i < ordered.Count; i++)
                        {
                            FilterEntry duplicate = ordered[i];
                            // Records how many views use the duplicate, taken from the map built
                            // above. It is 0 when the filter appears in no view.
                            int usage = viewsByFilter.TryGetValue(duplicate.filterElement.Id, out List<View>? usedIn) ? usedIn.Count : 0;
                            pairs.Add(new DuplicatePair
                            {
                                sourceFilter = keep.filterElement,
                                targetFilter = duplicate.filterElement,
                                sourceName = keep.filterElement.Name,
                                targetName = duplicate.filterElement.Name,
                                sortIndex = usage
                            });
                        }
                    }
                }

                // With no pairs the method lists at most 12 flagged names, adds one suffix or the
                // other depending on whether more than 12 exist, and returns without changing the
                // document.
                if (pairs.Count == 0)
                {
                    string flaggedList = string.Join(Resources.Strings.Bz(), flaggedEntries.Take(12).Select(DelegateCache.Instance.ElementNameValue));
                    string message = Lang.T(
                        $"{Resources.Strings.cp()}{filters.Count}{Resources.Strings.cQ()}",
                        $"{Resources.Strings.cq()}{filters.Count}{Resources.Strings.cR()}");
                    if (flaggedEntries.Count > 0)
                    {
                        message += Lang.T(
                            $"{Resources.Strings.cr()}{flaggedEntries.Count}{Resources.Strings.cS()}{flaggedList}{(flaggedEntries.Count > 12 ? Resources.Strings.cs() : Resources.Strings.p())}",
                            $"{Resources.Strings.cT()}{flaggedEntries.Count}{Resources.Strings.ct()}{flaggedList}{(flaggedEntries.Count > 12 ? Resources.Strings.cs() : Resources.Strings.p())}");
                    }
                    Msg.Show(ParentWindow, message, Lang.T(Resources.Strings.aT(), Resources.Strings.at()), MessageBoxButton.OK, flaggedEntries.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                    return;
                }

                // The pairs are re-ordered by two culture-aware keys before they are shown,
                // replacing the group order they were built in.
                pairs = pairs
                    .OrderBy(DelegateCache.Instance.ParameterCategoryText, StringComparer.CurrentCulture)
                    .ThenBy(DelegateCache.Instance.ParameterNameText, StringComparer.CurrentCulture)
                    .ToList();

                string prompt = Lang.T(
                    $"{Resources.Strings.cU()}{pairs.Count}{Resources.Strings.cu()}{filters.Count}{Resources.Strings.Cj()}{viewCount}{Resources.Strings.cV()}" + Resources.Strings.cv(),
                    $"{Resources.Strings.cW()}{pairs.Count}{Resources.Strings.cw()}{filters.Count}{Resources.Strings.CP()}{viewCount}{Resources.Strings.cX()}" + Resources.Strings.cx());
                if (flaggedEntries.Count > 0)
                {
                    prompt += Lang.T(
                        $"{Resources.Strings.cY()}{flaggedEntries.Count}{Resources.Strings.cS()}{string.Join(Resources.Strings.Bz(), flaggedEntries.Take(12).Select(DelegateCache.Instance.ElementCaptionText))}{(flaggedEntries.Count > 12 ? Resources.Strings.cs() : Resources.Strings.p())}",
                        $"{Resources.Strings.cy()}{flaggedEntries.Count}{Resources.Strings.cZ()}{string.Join(Resources.Strings.Bz(), flaggedEntries.Take(12).Select(DelegateCache.Instance.ElementTitleText))}{(flaggedEntries.Count > 12 ? Resources.Strings.cs() : Resources.Strings.p())}");
                }

                // Only the pairs the user picks are processed. A cancelled or empty selection
                // returns with nothing changed, as does any answer other than Yes to the
                // confirmation that follows.
                List<DuplicatePair>? selected = ShowPickDialog<DuplicatePair>(
                    Lang.T(Resources.Strings.cz(), Resources.Strings.DA()),
                    prompt,
                    pairs,
                    DelegateCache.Instance.BuildParameterLabel,
                    Lang.T(Resources.Strings.Da(), Resources.Strings.DB()),
                    true);
                if (selected == null || selected.Count == 0)
                {
                    return;
                }

                if (Msg.Show(ParentWindow,
                        Lang.T($"{Resources.Strings.CR()}{selected.Count}{Resources.Strings.Db()}", $"{Resources.Strings.DC()}{selected.Count}{Resources.Strings.Dc()}"),
                        Lang.T(Resources.Strings.CT(), Resources.Strings.Ct()),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                int removedCount = 0;
                int movedCount = 0;
                var failures = new List<string>();
                string documentKey = GetDocumentKey(doc);
                // All deletions and view edits share one transaction. Because the transaction is
                // committed even when some pairs fail, the pairs that succeeded are kept.
                using (var tx = new Transaction(doc, Resources.Strings.DD()))
                {
                    tx.Start();
                    foreach (DuplicatePair pair in selected)
                    {
                        // A duplicate that no view uses gets an empty view list, so it skips the
                        // moving step and goes straight to deletion.
                        if (!viewsByFilter.TryGetValue(pair.targetFilter.Id, out List<View>? views))
                        {
                            views = new List<View>();
                        }
                        bool succeeded = true;
                        int viewsMoved = 0;
                        string? error = null;
                        foreach (View view in views)
                        {
                            try
                            {
                                // When reading the overrides or visibility throws, the defaults
                                // stay in place: no overrides are copied and visibility is set to
                                // true.
                                OverrideGraphicSettings? overrides = null;
                                bool visible = true;
                                try
                                {
                                    overrides = view.GetFilterOverrides(pair.targetFilter.Id);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    visible = view.GetFilterVisibility(pair.targetFilter.Id);
                                }
                                catch
                                {
                                }
                                // The duplicate's overrides and visibility are copied only when
                                // the keeper is not already on the view. A keeper that is already
                                // present keeps its own settings.
                                if (!view.GetFilters().Contains(pair.sourceFilter.Id))
                                {
                                    view.AddFilter(pair.sourceFilter.Id);
                                    if (overrides is not null)
                                    {
                                        view.SetFilterOverrides(pair.sourceFilter.Id, overrides);
                                    }
                                    view.SetFilterVisibility(pair.sourceFilter.Id, visible);
                                }
                                // The duplicate is removed from the view in both cases, so after a
                                // successful pass no view still references it.
                                view.RemoveFilter(pair.targetFilter.Id);
                                viewsMoved++;
                            }
                            catch (Exception ex)
                            {
                                // The first failing view stops this pair and records the view name
                                // and message. Views already switched keep their change, and the
                                // duplicate is not deleted.
                                succeeded = false;
                                error = view.Name + Resources.Strings.Cu() + ex.Message;
                                break;
                            }
                        }
                        if (!succeeded)
                        {
                            failures.Add(pair.targetName + (error != null ? Resources.Strings.Cu() + error : Resources.Strings.p()));
                        }
                        else
                        {
                            try
                            {
                                ElementId targetId = pair.targetFilter.Id;
                                doc.Delete(targetId);
                                // The deleted id is removed from the cached set for this document,
                                // and the set is saved again, only when a cache entry exists for
                                // the document key.
                                if (documentFilterCache.ContainsKey(documentKey))
                                {
                                    documentFilterCache[documentKey].Remove(targetId);
                                    SaveStoredIds(doc, documentKey);
                                }
                                // The counts grow only after the delete succeeds, so views moved
                                // for a pair whose deletion failed are not included in movedCount.
                                removedCount++;
                                movedCount += viewsMoved;
                            }
                            catch (Exception ex)
                            {
                                failures.Add(pair.targetName + Resources.Strings.Cu() + ex.Message);
                            }
                        }
                    }
                    // If this call throws, the outer catch below reports the message and no
                    // summary is shown.
                    TxCheck.CommitOrThrow(tx);
                }

                // The callback runs after the commit and receives an empty list.
                completionCallback?.Invoke(new List<string>());

                string summary = Lang.T(
                    $"{removedCount}{Resources.Strings.Dd()}{movedCount}{Resources.Strings.DE()}",
                    $"{Resources.Strings.De()}{removedCount}{Resources.Strings.DF()}{movedCount}{Resources.Strings.Df()}");
                if (failures.Count > 0)
                {
                    summary += Lang.T(
                        $"{Resources.Strings.DG()}{failures.Count}{Resources.Strings.CW()}",
                        $"{Resources.Strings.Cw()}{failures.Count}{Resources.Strings.Dg()}") + ReasonGroup.Text(failures, Resources.Strings.Cx(), 5);
                }
                // The dialog uses a warning icon when any pair failed and an information icon
                // otherwise.
                Msg.Show(ParentWindow, summary, Lang.T(Resources.Strings.aT(), Resources.Strings.at()), MessageBoxButton.OK, failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception not handled earlier in the method ends up here and is shown to the
                // user together with its message.
                Msg.Show(ParentWindow, Lang.T(Resources.Strings.DH() + ex.Message, Resources.Strings.Dh() + ex.Message), Lang.T(Resources.Strings.aV(), Resources.Strings.av()), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
