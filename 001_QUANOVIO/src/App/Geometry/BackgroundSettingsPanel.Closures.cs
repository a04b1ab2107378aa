/*
 * Holds the small handler and state classes that BackgroundSettingsPanel binds to its events, LINQ
 * queries and callbacks; each object captures the panel (View) plus a few values and exposes one
 * or more methods to be used as a handler, predicate or selector. A clearance search goes through
 * SceneLoader: Load calls ClearanceFinder.FindClearancePairs with cancel and progress callbacks,
 * filters the pairs, and hands LoadCompletion, ProgressReporter or LoadFailureHandler to
 * View.PostToUi to update the captions. Click handlers share the panel's indexByName anchors,
 * linkedNames sets and check boxes, and most end by calling RebuildList, SyncCheckStates or
 * ApplyColorBuffer so the list and scene match the new state. DelegateCache keeps delegates in
 * static fields that are filled on first use and then reused.
 */
using QUANOVIO.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace App.Geometry
{
    internal sealed partial class BackgroundSettingsPanel
    {
        /// <summary>
        /// One shared Instance supplies the target methods and the static fields hold delegates
        /// bound to them; each field starts null and is filled by callers with the pattern field ??
        /// (field = Instance.Method), as ApplyCheckedColors does with CheckableKeySelector, so
        /// later calls reuse the same delegate.
        /// </summary>
        [Serializable]
        private sealed class DelegateCache
        {
            /// <summary>
            /// Fields are independent of each other; several selectors read the same member, for
            /// example RowId, RowTotal, RowLongValue and RowKeyValue all return
            /// EntryState.ElementId.
            /// </summary>
            public static Func<IGrouping<string, int>, int> GroupCountSelector;
            public static Func<KeyValuePair<string, LetterGroup>, int> KeyLengthSelector;
            public static Func<CheckPair, bool> ExactMatchTest;
            public static Func<CheckPair, double> ScoreSelector;
            public static Func<CheckPair, bool> ExactMatchFilter;
            public static Func<RowItem, CheckPair> ScoredItemSelector;
            public static Func<CheckPair, IEnumerable<int>> IndexPairSelector;
            public static Func<ListBoxItem, string> ItemTagSelector;
            public static Func<string, bool> NonNullTest;
            public static Func<GroupRow, string> CheckableKeySelector;
            public static Func<IGrouping<int, int>, int> GroupKeySelector;
            public static Func<IGrouping<int, int>, List<int>> GroupToList;
            public static Func<PartInfo, bool> PlainItemTest;
            public static Func<PartInfo, bool> PinnedItemTest;
            public static Func<EntryState, long> RowIdSelector;
            public static Func<KeyValuePair<CheckBox, ItemRecord>, bool> CheckedOptionTest;
            public static Func<KeyValuePair<CheckBox, ItemRecord>, ItemRecord> CheckedOptionValue;
            public static Func<ItemRecord, string> OptionTextSelector;
            public static Func<EntryState, int> RowCountSelector;
            public static Func<EntryState, long> RowTotalSelector;
            public static Func<GroupRecord, long> StatValueSelector;
            public static Func<EntryState, int> RowIndexSelector;
            public static Func<EntryState, long> RowSizeSelector;
            public static Func<EntryState, string> RowTextSelector;
            public static Func<EntryState, long> RowLongSelector;
            public static Func<EntryState, CheckBox> RowCheckBoxSelector;
            public static Func<IGrouping<string, int>, string> GroupNameSelector;
            public static Func<GroupRow, CheckBox> CheckableBoxSelector;

            /// <summary>
            /// Single shared target for every cached delegate; the class keeps no per-instance
            /// state, so one instance suffices.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();

            public DelegateCache()
            {
            }

            /// <summary>
            /// Count() enumerates the group, so the cost grows with the group's size.
            /// </summary>
            internal int CountGroup(IGrouping<string, int> group) => group.Count();

            /// <summary>
            /// Throws if the dictionary key is null, since Length is read directly.
            /// </summary>
            internal int KeyLength(KeyValuePair<string, LetterGroup> pair) => pair.Key.Length;

            /// <summary>
            /// IsExact and IsExactCheck return the same flag, so either can back an exact-pair
            /// filter.
            /// </summary>
            internal bool IsExact(CheckPair pair) => pair.IsExact;

            /// <summary>
            /// Returns the pair's Tolerance, the same value SceneLoader.IsInRange compares against
            /// MinScore and MaxScore.
            /// </summary>
            internal double Score(CheckPair pair) => pair.Tolerance;

            internal bool IsExactCheck(CheckPair pair) => pair.IsExact;

            internal CheckPair Candidate(RowItem row) => row.Element;

            /// <summary>
            /// Yields the pair's two fields in the order FirstIndex, SecondIndex. These are the same
            /// two fields that FormatMatch reads as Bounds indices.
            /// </summary>
            internal IEnumerable<int> IndexPair(CheckPair pair) => new int[] { pair.FirstIndex, pair.SecondIndex };

            /// <summary>
            /// Uses "as", so a Tag that is not a string yields null rather than throwing; pair it
            /// with NotNull to drop those items.
            /// </summary>
            internal string ItemTag(ListBoxItem item) => item.Tag as string;

            internal bool NotNull(string text) => text != null;

            internal string CheckableKey(GroupRow row) => row.Key;

            internal int GroupKey(IGrouping<int, int> group) => group.Key;

            internal List<int> GroupItems(IGrouping<int, int> group) => group.ToList();

            /// <summary>
            /// An item counts as plain only when it is neither hidden nor selected; a hidden
            /// selected item matches IsPinned but not IsPlainItem.
            /// </summary>
            internal bool IsPlainItem(PartInfo info) => !info.IsHidden && !info.IsSelected;

            internal bool IsPinned(PartInfo info) => info.IsSelected;

            internal long RowId(EntryState state) => state.ElementId;

            /// <summary>
            /// A null (indeterminate) IsChecked counts as unchecked via GetValueOrDefault.
            /// </summary>
            internal bool IsOptionChecked(KeyValuePair<CheckBox, ItemRecord> pair) => pair.Key.IsChecked.GetValueOrDefault();

            internal ItemRecord OptionValue(KeyValuePair<CheckBox, ItemRecord> pair) => pair.Value;

            internal string OptionText(ItemRecord item) => item.Name;

            /// <summary>
            /// Despite the name, returns the state's Stamp, not a position in any list.
            /// </summary>
            internal int RowIndex(EntryState state) => state.Stamp;

            internal long RowTotal(EntryState state) => state.ElementId;

            internal long StatValue(GroupRecord record) => record.Id;

            /// <summary>
            /// Throws if Indexes is null, since Count is read directly.
            /// </summary>
            internal int RowCount(EntryState state) => state.Indexes.Count;

            internal long RowLongValue(EntryState state) => state.ElementId;

            /// <summary>
            /// Builds one delimited line: ElementId, a suppressed/not-suppressed marker,
            /// OverrideWeight, the override color or a placeholder string when none is set, then
            /// Name, with Strings.U() between each field; Name comes last, so a delimiter inside it
            /// does not shift the earlier fields.
            /// </summary>
            internal string RowDescription(EntryState state)
                => state.ElementId.ToString() + Resources.Strings.U()
                    + (state.IsSuppressed ? Resources.Strings.W() : Resources.Strings.v()) + Resources.Strings.U()
                    + state.OverrideWeight.ToString() + Resources.Strings.U()
                    + (state.OverrideColor.HasValue ? state.OverrideColor.Value.ToString() : Resources.Strings.p()) + Resources.Strings.U()
                    + state.Name;

            internal long RowKeyValue(EntryState state) => state.ElementId;

            internal CheckBox RowCheckBox(EntryState state) => state.Toggle;

            internal string GroupName(IGrouping<string, int> group) => group.Key;

            internal CheckBox CheckableBox(GroupRow row) => row.RowCheck;
        }

        /// <summary>
        /// Bulk select or clear for groups named by index; SearchText is also read by
        /// GroupHeaderHandler.MatchesSearch through its Owner reference.
        /// </summary>
        private sealed class BulkSelector
        {
            public string SearchText;
            public BackgroundSettingsPanel View;
            public System.Collections.Generic.List<string> Names;

            internal void ApplySelection(System.Collections.Generic.List<int> indices, bool selectAll)
            {
                foreach (int index in indices)
                {
                    // Names with no entry in nestedCounts are skipped silently, so an index whose
                    // name has no counts changes nothing.
                    if (View.nestedCounts.TryGetValue(Names[index], out System.Collections.Generic.SortedDictionary<string, int> counts))
                    {
                        // Selecting replaces the group's set with a new case-insensitive set of
                        // all of its keys, discarding any earlier partial selection; clearing
                        // removes the group's entry entirely.
                        if (selectAll)
                            View.linkedNames[Names[index]] = new System.Collections.Generic.HashSet<string>(counts.Keys, System.StringComparer.CurrentCultureIgnoreCase);
                        else
                            View.linkedNames.Remove(Names[index]);
                    }
                }

                // RebuildList runs once after the whole batch rather than once per index.
                View.RebuildList();
            }
        }

        /// <summary>
        /// Per-group header state shared by that group's row handlers; Pairs holds the group's
        /// entries in display order and LastIndexKey is the key under which the group's shift-click
        /// anchor is kept in View.indexByName.
        /// </summary>
        private sealed class GroupHeaderHandler
        {
            public KeyValuePair<string, SortedDictionary<string, int>> GroupEntry;
            public bool ShowAll;
            public string GroupName;
            public int SelectedCount;
            public Grid HeaderPanel;
            public string LastIndexKey;
            public System.Collections.Generic.List<KeyValuePair<string, int>> Pairs;
            public BulkSelector Owner;

            /// <summary>
            /// ShowAll bypasses the search; otherwise a case-insensitive substring test on the key,
            /// so an empty SearchText matches every key.
            /// </summary>
            internal bool MatchesSearch(KeyValuePair<string, int> pair)
                => ShowAll || pair.Key.IndexOf(Owner.SearchText, System.StringComparison.CurrentCultureIgnoreCase) >= 0;

            /// <summary>
            /// Passes true unless every entry is already selected: with 3 of 5 selected it checks
            /// the whole group, with 5 of 5 it clears it.
            /// </summary>
            internal void OnToggleGroup(object sender, RoutedEventArgs e) => Owner.View.SetGroupChecked(GroupName, SelectedCount != GroupEntry.Value.Count);

            // Clicks on the per-row CheckBox are left to the CheckBox itself.
            internal void OnHeaderClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                if (e.OriginalSource is DependencyObject source && FindAncestor<CheckBox>(source) != null)
                    return;
                // Toggles GroupName's membership in seenNames: Remove returns false when the name
                // was absent, and it is then added.
                if (!Owner.View.seenNames.Remove(GroupName)) Owner.View.seenNames.Add(GroupName);
                Owner.View.RebuildList();
            }

            /// <summary>
            /// Hover highlight is undone by OnHeaderMouseLeave, which sets the background back to
            /// Transparent.
            /// </summary>
            internal void OnHeaderMouseEnter(object sender, MouseEventArgs e) => HeaderPanel.Background = ToBrush(badgeBackground);

            internal void OnHeaderMouseLeave(object sender, MouseEventArgs e) => HeaderPanel.Background = Brushes.Transparent;
        }

        /// <summary>
        /// Click handler for one value row inside a group; ItemIndex is the row's position in
        /// Group.Pairs.
        /// </summary>
        private sealed class ShiftClickHandler
        {
            public string ItemName;
            public int ItemIndex;
            public GroupHeaderHandler Group;

            // Shift-click applies the clicked value's toggled state to the
            // range between the last anchor and this row; an ordinary click
            // toggles that single value and moves the anchor.
            internal void OnItemClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                BackgroundSettingsPanel view = Group.Owner.View;
                // A group without a selection set gets an empty case-insensitive one stored first,
                // so the toggles below always have a set to edit.
                if (!view.linkedNames.TryGetValue(Group.GroupName, out System.Collections.Generic.HashSet<string> selected))
                {
                    view.linkedNames[Group.GroupName] = selected = new System.Collections.Generic.HashSet<string>(System.StringComparer.CurrentCultureIgnoreCase);
                }

                // The range path needs Shift, a stored anchor and an anchor still inside Pairs; if
                // the list shrank since the anchor was stored, the click falls back to a single
                // toggle.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && view.indexByName.TryGetValue(Group.LastIndexKey, out int anchor) && anchor < Group.Pairs.Count)
                {
                    // The direction comes from the clicked value alone: if it is unselected the
                    // whole range is added, otherwise removed. Example: anchor 2, click on index 5
                    // with that value unselected adds Pairs[2] through Pairs[5].
                    bool add = !selected.Contains(ItemName);
                    for (int i = System.Math.Min(anchor, ItemIndex); i <= System.Math.Max(anchor, ItemIndex); i++)
                    {
                        if (add)
                            selected.Add(Group.Pairs[i].Key);
                        else
                            selected.Remove(Group.Pairs[i].Key);
                    }
                }
                else
                {
                    if (!selected.Remove(ItemName)) selected.Add(ItemName);
                    // Only the plain click moves the anchor; a shift-click keeps it, so further
                    // shift-clicks extend from the same start.
                    view.indexByName[Group.LastIndexKey] = ItemIndex;
                }

                view.RebuildList();
            }
        }

        /// <summary>
        /// Shared by every RangeClickHandler of one list: Key names the anchor slot in
        /// View.indexByName, and SelectionSetter receives the row indices and the state to apply.
        /// </summary>
        private sealed class RangeSelectionContext
        {
            public BackgroundSettingsPanel View;
            public string Key;
            public System.Collections.Generic.IList<CheckBox> Checkboxes;
            public System.Action<System.Collections.Generic.List<int>, bool> SelectionSetter;
        }

        private sealed class RangeClickHandler
        {
            public int Index;
            public CheckBox CheckBox;
            public RangeSelectionContext Context;

            internal void OnRangeClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                // Without Shift, or without a valid anchor, the click only records this row as the
                // anchor and leaves e unhandled so the CheckBox toggles itself as usual.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 || !Context.View.indexByName.TryGetValue(Context.Key, out int anchor) || anchor >= Context.Checkboxes.Count)
                {
                    Context.View.indexByName[Context.Key] = Index;
                    return;
                }

                // Marking the event handled keeps the CheckBox from toggling on its own, so the
                // range below is the only change.
                e.Handled = true;

                // The target state is the opposite of this box's current state, matching what a
                // plain click would have done to it.
                bool check = !CheckBox.IsChecked.GetValueOrDefault();
                // Builds the inclusive range between anchor and this row in either direction:
                // anchor 7 and Index 3 give Range(3, 5), that is rows 3 to 7. The anchor is not
                // moved here.
                Context.SelectionSetter.Invoke(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(System.Math.Min(anchor, Index), System.Math.Abs(anchor - Index) + 1)), check);
            }
        }

        /// <summary>
        /// Boxed text so that a SearchPredicate reads whatever Text holds at call time rather than
        /// a value fixed when it was built.
        /// </summary>
        private sealed class SearchTextHolder
        {
            public string Text;
        }

        private sealed class SearchPredicate
        {
            public bool MatchAll;
            public SearchTextHolder Holder;
            public System.Func<string, bool> Predicate;

            /// <summary>
            /// MatchAll short-circuits; otherwise a case-insensitive substring test, which matches
            /// everything when Holder.Text is empty.
            /// </summary>
            internal bool Matches(string text)
                => MatchAll || text.IndexOf(Holder.Text, System.StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Carries one search request: Scene and Ids select what ClearanceFinder examines, and the
        /// range fields feed IsInRange afterwards; the three delegate fields are filled on first
        /// use in Load.
        /// </summary>
        private sealed class SceneLoader
        {
            public MeshModel Scene;
            public System.Collections.Generic.List<int> Ids;
            public bool IncludeHidden;
            public double Threshold;
            public BackgroundSettingsPanel View;
            public bool AllowExact;
            public bool RangeEnabled;
            public double MinScore;
            public double MaxScore;
            public DateTime StartTime;
            public System.Func<bool> CancelCheck;
            public System.Action<int> ProgressCallback;
            public System.Func<CheckPair, bool> ResultFilter;

            internal void Load()
            {
                // The completion object is created before the search so the failure handler can
                // reach the loader through it.
                LoadCompletion completion = new LoadCompletion();
                completion.Loader = this;

                try
                {
                    // The ?? assignments bind ShouldCancel and ReportProgress once and keep them
                    // in the fields for reuse.
                    completion.Results = ClearanceFinder.FindClearancePairs(Scene, Ids, null, IncludeHidden, Threshold, CancelCheck ?? (CancelCheck = ShouldCancel), ProgressCallback ?? (ProgressCallback = ReportProgress));
                }
                catch (System.Exception ex)
                {
                    // On any exception the error is handed to View.PostToUi and Load returns
                    // before filtering, so no completion is posted for a failed search.
                    LoadFailureHandler failure = new LoadFailureHandler();
                    failure.Completion = completion;
                    failure.Message = ex.Message;
                    View.PostToUi(failure.ShowError);
                    return;
                }

                // Filtering happens after the search returns, so progress counts reported during
                // the search include pairs that IsInRange later drops.
                completion.Results = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(completion.Results, ResultFilter ?? (ResultFilter = IsInRange)));
                // ShouldCancel stops the search once View.isInitialized is set, so reading that
                // flag here marks whether the results may be cut short.
                completion.IsPartial = View.isInitialized;
                View.PostToUi(completion.Complete);
            }

            /// <summary>
            /// The search stops when the panel's isInitialized flag is set or when isRunning is
            /// cleared.
            /// </summary>
            internal bool ShouldCancel() => View.isInitialized || !View.isRunning;

            /// <summary>
            /// Each progress report gets its own ProgressReporter so the count captured for that
            /// post is not changed by later reports.
            /// </summary>
            internal void ReportProgress(int count)
            {
                ProgressReporter reporter = new ProgressReporter();
                reporter.Loader = this;
                reporter.Count = count;
                View.PostToUi(reporter.UpdateProgress);
            }

            /// <summary>
            /// Exact pairs pass only when AllowExact is set; other pairs need RangeEnabled and a
            /// Tolerance inside the inclusive bounds. Example: MinScore 0.5, MaxScore 2.0 keeps a
            /// pair with Tolerance 2.0 and drops one with 2.1.
            /// </summary>
            internal bool IsInRange(CheckPair pair)
                => !pair.IsExact ? this.RangeEnabled && pair.Tolerance >= this.MinScore && pair.Tolerance <= this.MaxScore : this.AllowExact;
        }

        private sealed class LoadCompletion
        {
            public bool IsPartial;
            public System.Collections.Generic.List<CheckPair> Results;
            public SceneLoader Loader;

            internal void Complete()
            {
                // The busy flag and detail text are reset before the scene check, so they are
                // restored even when the results are then thrown away.
                Loader.View.isBusy = false;
                ((TextBlock)Loader.View.detailBorder.Child).Text = QUANOVIO.Shared.Lang.T(Resources.Strings.COv(), Resources.Strings.COW());
                // If the host now shows a different scene, the results belong to an old request
                // and are discarded without touching the caption or list.
                if (Loader.Scene != Loader.View.sceneHost.Scene) return;
                // Elapsed time is measured up to when this runs, so it includes the wait before
                // this call was executed.
                double seconds = (DateTime.Now - Loader.StartTime).TotalSeconds;
                // Caption = optional partial-result prefix, then the count and seconds (both text
                // variants are given to Lang.T), then an extra notice once the count reaches 5000
                // or more.
                Loader.View.captionBlock.Text = (IsPartial ? QUANOVIO.Shared.Lang.T(Resources.Strings.cLY(), Resources.Strings.cLy()) : Resources.Strings.p())
                    + QUANOVIO.Shared.Lang.T(
                        Results.Count.ToString(Resources.Strings.zJ()) + Resources.Strings.cLZ() + seconds.ToString(Resources.Strings.Uc()) + Resources.Strings.cLz(),
                        Results.Count.ToString(Resources.Strings.zJ()) + Resources.Strings.clA() + seconds.ToString(Resources.Strings.Uc()) + Resources.Strings.cla())
                    + (Results.Count >= 5000 ? QUANOVIO.Shared.Lang.T(Resources.Strings.clB(), Resources.Strings.clb()) : Resources.Strings.p());
                // Hands the filtered pairs to the panel only after the caption has been updated.
                Loader.View.ApplyFilterChanges(Results);
            }
        }

        private sealed class ProgressReporter
        {
            public int Count;
            public SceneLoader Loader;

            internal void UpdateProgress()
            {
                // Reports are skipped once isBusy is false, so a progress post that runs after
                // completion or failure cannot overwrite the final caption.
                if (Loader.View.isBusy)
                {
                    Loader.View.captionBlock.Text = QUANOVIO.Shared.Lang.T($"{Resources.Strings.clC()}{Count}{Resources.Strings.Sd()}", $"{Resources.Strings.clc()}{Count}{Resources.Strings.Sd()}");
                }
            }
        }

        private sealed class LoadFailureHandler
        {
            public string Message;
            public LoadCompletion Completion;

            /// <summary>
            /// Same reset as LoadCompletion.Complete, but with no scene check: the exception
            /// message replaces the caption whichever scene is shown.
            /// </summary>
            internal void ShowError()
            {
                Completion.Loader.View.isBusy = false;
                ((TextBlock)Completion.Loader.View.detailBorder.Child).Text = QUANOVIO.Shared.Lang.T(Resources.Strings.COv(), Resources.Strings.COW());
                Completion.Loader.View.captionBlock.Text = Message;
            }
        }

        private sealed class ResultFormatter
        {
            public MeshModel Scene;
            public System.Globalization.CultureInfo Culture;
            public string GroupName;

            /// <summary>
            /// Builds one delimited line per pair: numeric Kind, Tolerance formatted with Culture,
            /// then label and FirstKey for the first part, then the same for the second, with
            /// Strings.U() between fields.
            /// </summary>
            internal string FormatMatch(CheckPair pair)
            {
                // FirstIndex and SecondIndex both serve as indices into Scene.Bounds here, one for
                // each part of the pair.
                PartBounds first = Scene.Bounds[pair.FirstIndex];
                // Each PartBounds' PartIndex in turn selects the entry in Scene.Sources whose
                // label is written out.
                PartBounds second = Scene.Bounds[pair.SecondIndex];
                return ((int)pair.Kind).ToString() + Resources.Strings.U()
                    + pair.Tolerance.ToString(Resources.Strings.bZ(), Culture) + Resources.Strings.U()
                    + GetNodeLabel(Scene.Sources[first.PartIndex]) + Resources.Strings.U() + first.FirstKey.ToString() + Resources.Strings.U()
                    + GetNodeLabel(Scene.Sources[second.PartIndex]) + Resources.Strings.U() + second.FirstKey.ToString();
            }

            /// <summary>
            /// Compares the text before the first tab; a key without a tab is compared whole.
            /// </summary>
            internal bool MatchesGroup(KeyValuePair<string, System.Collections.Generic.List<string>> x) => x.Key.Split('\t')[0] == GroupName;
        }

        private sealed class TagFilter
        {
            public System.Collections.Generic.List<string> Tags;

            /// <summary>
            /// Same first-field rule as MatchesGroup, but accepts the key when that field is
            /// anywhere in Tags.
            /// </summary>
            internal bool MatchesAnyTag(KeyValuePair<string, System.Collections.Generic.List<string>> x)
                => Tags.Contains(x.Key.Split('\t')[0]);
        }

        private sealed class GroupTagFilter
        {
            public string Tag;

            internal bool MatchesTag(System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>> pair)
                => pair.Key.Split('\t')[0] == Tag;
        }

        private sealed class KeyMatcher
        {
            public string Key;

            /// <summary>
            /// Ordinal equality on the dictionary key.
            /// </summary>
            internal bool MatchesKey(KeyValuePair<string, CameraState> x) => x.Key == Key;
        }

        /// <summary>
        /// Check handler for one row of pageList; Index is the row's position in both
        /// pageList.Items and View.checkBoxes, and View.selectedIndex is the shared anchor,
        /// negative when unset.
        /// </summary>
        private sealed class ItemCheckHandler
        {
            public System.Windows.Controls.CheckBox Box;
            public int Index;
            public BackgroundSettingsPanel View;

            internal void OnCheckClick(object sender, System.Windows.RoutedEventArgs e)
            {
                // The box has already toggled when Click fires, so this is the new state that gets
                // copied to the other rows.
                bool isChecked = Box.IsChecked.GetValueOrDefault();
                var item = (System.Windows.Controls.ListBoxItem)View.pageList.Items[Index];

                // Shift with an anchor copies the state to every row between anchor and this one,
                // inclusive, in either direction.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && View.selectedIndex >= 0)
                {
                    for (int i = System.Math.Min(View.selectedIndex, Index); i <= System.Math.Max(View.selectedIndex, Index); i++)
                        View.checkBoxes[i].IsChecked = isChecked;
                }
                else if (item.IsSelected && View.pageList.SelectedItems.Count > 1 && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
                {
                    // Without Shift, a click on a row that is part of a multi-row selection copies
                    // the state to every selected row; holding Control limits the change to this
                    // row.
                    foreach (System.Windows.Controls.ListBoxItem selected in View.pageList.SelectedItems)
                        View.checkBoxes[View.pageList.Items.IndexOf(selected)].IsChecked = isChecked;
                }

                // The anchor moves on every click, including shift-clicks, so the next shift range
                // starts from this row.
                View.selectedIndex = Index;
                e.Handled = true;
            }
        }

        private sealed class ValueParser
        {
            public string[] Values;
            public System.Globalization.CultureInfo Culture;

            /// <summary>
            /// Double.Parse throws when the text does not parse under Culture, and an index past
            /// the array end throws as well.
            /// </summary>
            internal double ParseAt(int index) => System.Double.Parse(Values[index], Culture);
        }

        private sealed class ColorSerializer
        {
            public System.Globalization.CultureInfo Culture;
            public System.Func<double, string> FormatDouble;
            public System.Func<float, string> FormatSingle;

            /// <summary>
            /// Writes the key, the eight doubles Left..Offset, a dirty-flag marker, then Position
            /// followed by Direction, all separated by Strings.gS(); the number of trailing floats
            /// depends on the lengths of those two sequences.
            /// </summary>
            internal string Serialize(System.Collections.Generic.KeyValuePair<string, CameraState> pair)
            {
                CameraState state = pair.Value;
                double[] values =
                [
                    state.Left, state.Right, state.Top, state.Bottom, state.Near, state.Far, state.Scale, state.Offset
                ];
                return pair.Key + Resources.Strings.gS()
                    + System.String.Join(Resources.Strings.gS(), System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.Select(values, FormatDouble ?? (FormatDouble = FormatNumber)))) + Resources.Strings.gS()
                    + (state.IsDirty ? Resources.Strings.W() : Resources.Strings.v()) + Resources.Strings.gS()
                    + System.String.Join(Resources.Strings.gS(), System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.Select(System.Linq.Enumerable.Concat(state.Position, state.Direction),
                            FormatSingle ?? (FormatSingle = FormatFloat))));
            }

            /// <summary>
            /// Uses Culture explicitly so the output does not depend on the thread's current
            /// culture.
            /// </summary>
            internal string FormatNumber(double value) => value.ToString(Resources.Strings.bZ(), Culture);

            internal string FormatFloat(float value) => value.ToString(Resources.Strings.bZ(), Culture);
        }

        private sealed class ListActions
        {
            public BackgroundSettingsPanel View;
            public System.Windows.Controls.CheckBox Box;

            /// <summary>
            /// Any selection change in the bound list reapplies the selected level range.
            /// </summary>
            internal void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => View.ApplySelectedLevelRange();

            internal void SelectAllRows()
            {
                // Clears the per-key colors and unhides every bounds index 0..Count-1 of the
                // current scene; with no scene only the color reset and refresh run.
                View.colorByKey.Clear();
                MeshModel scene = View.sceneHost.Scene;
                if (scene != null) View.sceneHost.SetItemsHidden(System.Linq.Enumerable.Range(0, scene.Bounds.Count), false);
                View.RefreshRows(); View.SyncCheckStates(); View.ApplyColorBuffer();
            }

            internal void AssignColors()
            {
                MeshModel scene = View.sceneHost.Scene;
                if (scene == null) return;
                // One color per distinct source label, so sources sharing a label share a color;
                // palette entries are matched to labels by position.
                System.Collections.Generic.List<string> labels = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Distinct(
                        System.Linq.Enumerable.Select(scene.Sources, GetNodeLabel)));
                System.Collections.Generic.List<System.Windows.Media.Color> palette = GeneratePalette(labels.Count);
                for (int i = 0; i < labels.Count; i++) View.colorByKey[labels[i]] = palette[i];
                View.RefreshRows(); View.ApplyColorBuffer();
            }

            internal void OnColorToggle(object sender, System.Windows.RoutedEventArgs e)
            {
                // Null IsChecked is stored as false before the color buffer is reapplied.
                View.isFlagChecked = Box.IsChecked.GetValueOrDefault();
                View.ApplyColorBuffer();
            }

            internal void ResetFilters()
            {
                // Clears per-name colors and slider values and unhides all items, then rebuilds
                // the groups from that reset state.
                View.colorByName.Clear();
                View.sliderValueByName.Clear();
                MeshModel scene = View.sceneHost.Scene;
                if (scene != null) View.sceneHost.SetItemsHidden(System.Linq.Enumerable.Range(0, scene.Bounds.Count), false);
                View.RebuildGroups(); View.ApplyColorBuffer();
            }

            internal void ApplyCheckedColors()
            {
                // Colors every row in groupRows, whatever its check state, using the cached
                // CheckableKey selector; the palette is sized to the row count.
                System.Collections.Generic.List<string> keys = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(View.groupRows, DelegateCache.CheckableKeySelector ?? (DelegateCache.CheckableKeySelector = DelegateCache.Instance.CheckableKey)));
                System.Collections.Generic.List<System.Windows.Media.Color> palette = GeneratePalette(keys.Count);
                for (int i = 0; i < keys.Count; i++) View.colorByName[keys[i]] = new System.Nullable<System.Windows.Media.Color>(palette[i]);
                View.RebuildGroups(); View.ApplyColorBuffer();
            }

            /// <summary>
            /// Passes a copy of entries, so RemoveFilters can change the collection without
            /// disturbing the list it was given.
            /// </summary>
            internal void CheckAllRows() => View.RemoveFilters(System.Linq.Enumerable.ToList(View.entries), true);
        }

        private sealed class SwatchClickHandler
        {
            public int Index;
            public ListActions Actions;

            internal void OnSwatchClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => Actions.View.SelectBackground(Index);
        }

        /// <summary>
        /// Row-to-scene mapping for one list: RowGroups[row] holds the scene indices hidden or
        /// shown by row's check box in Boxes.
        /// </summary>
        private sealed class CheckStateUpdater
        {
            public MeshModel Scene;
            public BackgroundSettingsPanel View;
            public System.Collections.Generic.List<System.Windows.Controls.CheckBox> Boxes;
            public System.Collections.Generic.List<System.Collections.Generic.List<int>> RowGroups;

            /// <summary>
            /// Maps a bounds index to its PartIndex.
            /// </summary>
            internal int GetGroupId(int index) => Scene.Bounds[index].PartIndex;

            /// <summary>
            /// Same signature as RangeSelectionContext.SelectionSetter. Unchecking hides the row's
            /// items and checking shows them; SyncCheckStates runs once after all rows.
            /// </summary>
            internal void SetRowsChecked(System.Collections.Generic.List<int> rows, bool isChecked)
            {
                foreach (int row in rows)
                {
                    Boxes[row].IsChecked = isChecked;
                    View.sceneHost.SetItemsHidden(RowGroups[row], !isChecked);
                }
                View.SyncCheckStates();
            }
        }

        private sealed class SubgroupToggle
        {
            public System.Collections.Generic.List<int> Rows;
            public System.Windows.Controls.CheckBox Box;
            public string Key;
            public System.Windows.Controls.Border Border;
            public CheckStateUpdater Owner;

            internal void OnBoxToggled(object sender, System.Windows.RoutedEventArgs e)
            {
                // An unchecked (or null) box hides this subgroup's rows; a checked one shows them.
                Owner.View.sceneHost.SetItemsHidden(Rows, !Box.IsChecked.GetValueOrDefault());
                Owner.View.SyncCheckStates();
            }

            internal void OnBorderClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                // Handled first, so the click on the color border does not also reach handlers
                // further up the row.
                e.Handled = true;
                Owner.View.ShowColorMenu(Key, Border);
            }
        }

        private sealed class ColorResetHandler
        {
            public BackgroundSettingsPanel View;
            public string Key;
            public System.Windows.Controls.Border Border;
            public System.Windows.Controls.ContextMenu Menu;

            /// <summary>
            /// Clears the stored color so the key falls back to its default and the border shows no
            /// swatch.
            /// </summary>
            internal void OnClearColor(object sender, System.Windows.RoutedEventArgs e)
            {
                View.colorByKey.Remove(Key);
                Border.Background = Brushes.Transparent;
                View.ApplyColorBuffer();
            }
        }

        private sealed class ColorPickHandler
        {
            public System.Windows.Media.Color Color;
            public ColorResetHandler Owner;

            /// <summary>
            /// Stores the pick, paints the border to match, closes the menu, then reapplies colors
            /// to the scene.
            /// </summary>
            internal void OnPickColor(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                Owner.View.colorByKey[Owner.Key] = this.Color;
                Owner.Border.Background = ToBrush(this.Color);
                Owner.Menu.IsOpen = false;
                Owner.View.ApplyColorBuffer();
            }
        }

        private sealed class ScrollForwarder
        {
            public BackgroundSettingsPanel View;
            public System.Windows.Controls.ScrollViewer Viewer;

            internal void OnScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e) => View.AlignScrollbarGutter();

            internal void OnSizeChanged(object sender, System.Windows.SizeChangedEventArgs e) => View.AlignScrollbarGutter();

            /// <summary>
            /// Passes the wheel to the parent only when this viewer cannot move further: nothing to
            /// scroll, scrolling up (positive Delta) at the top, or down at the bottom; otherwise
            /// it returns and the viewer scrolls itself.
            /// </summary>
            internal void OnPreviewWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
            {
                if (!(Viewer.ScrollableHeight <= 0 || (e.Delta > 0 && Viewer.VerticalOffset <= 0) || (e.Delta < 0 && Viewer.VerticalOffset >= Viewer.ScrollableHeight))) return;
                // The event is marked handled and raised again on the visual parent as a
                // MouseWheel event from Viewer, so an outer scroller can take over.
                e.Handled = true;
                (System.Windows.Media.VisualTreeHelper.GetParent(Viewer) as System.Windows.UIElement)?.RaiseEvent(new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = System.Windows.UIElement.MouseWheelEvent,
                    Source = Viewer
                });
            }
        }

        private sealed class RefreshCommand
        {
            public System.Collections.Generic.List<ItemRecord> Options;
            public BackgroundSettingsPanel View;

            /// <summary>
            /// Reapplies filters with the Options list captured when this command was built.
            /// </summary>
            internal void ApplyOptions() => View.ApplyFilterChanges(Options);
        }

        private sealed partial class CheckListFilter
        {
            /// <summary>
            /// CheckedPairs links each list CheckBox to its ItemRecord; the methods below only
            /// change check state and visibility and never edit the records.
            /// </summary>
            public int[] Indices;
            public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<System.Windows.Controls.CheckBox, ItemRecord>> CheckedPairs;
            public System.Windows.Controls.TextBox SearchBox;
            public System.Windows.Window OwnerWindow;
            public BackgroundSettingsPanel Dialog;
            public System.Func<ItemRecord, bool> Predicate;

            // A click that lands outside any CheckBox or scroll bar clears
            // every CheckBox in the list.
            internal void OnPreviewClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                {
                    if (e.OriginalSource is DependencyObject node)
                    {
                        while (node != null)
                        {
                            if (node is System.Windows.Controls.CheckBox || node is System.Windows.Controls.Primitives.ScrollBar) return;
                            // VisualTreeHelper.GetParent works only on visuals, so non-visual
                            // nodes such as text elements are walked up through the logical tree
                            // instead.
                            node = node is System.Windows.Media.Visual
                                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                                : System.Windows.LogicalTreeHelper.GetParent(node);
                        }
                    }
                }

                // Reached when no CheckBox or ScrollBar was found among the ancestors, including
                // when OriginalSource is not a DependencyObject.
                foreach (var pair in this.CheckedPairs) pair.Key.IsChecked = new bool?(false);
            }

            internal void OnSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            {
                // The filter is trimmed, so whitespace-only text counts as empty and shows every
                // item.
                string filter = this.SearchBox.Text.Trim();

                foreach (KeyValuePair<CheckBox, ItemRecord> pair in this.CheckedPairs)
                {
                    // Case-insensitive substring test on the item's Name; non-matching boxes are
                    // collapsed but keep their check state.
                    pair.Key.Visibility = filter.Length == 0 || pair.Value.Name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                }
            }

            internal void CheckVisible()
            {
                // Only boxes left visible by the current search are checked; collapsed ones keep
                // their state.
                foreach (var pair in this.CheckedPairs)
                    if (pair.Key.Visibility == System.Windows.Visibility.Visible) pair.Key.IsChecked = new bool?(true);
            }

            internal void UncheckAll()
            {
                foreach (var pair in this.CheckedPairs) pair.Key.IsChecked = new bool?(false);
            }

            internal void CloseWindow() => OwnerWindow.Close();
        }
    }
}
