/*
 * Holds the small closure and handler classes behind BackgroundSettingsPanel. They cover
 * confirming and cancelling a check-list picker, Shift-range checking in that list, and matchers
 * used as LINQ predicates over entries, sheets and group rows. They also hold per-item and
 * per-group color, slider and selection handlers, plus loader/applier pairs. Each loader runs a
 * SceneManager query with a UIApplication and passes its applier's Apply to Owner.PostToUi. The
 * scene and parameter appliers drop a result whose captured Scene or Version no longer match the
 * owner. After editing the owner's entries, those two appliers refresh in a fixed order:
 * ApplyFilterVisibility, RebuildSlotRows, SyncCheckStates, RefreshRows, ApplyColorBuffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace App.Geometry;

internal sealed partial class BackgroundSettingsPanel
{
    sealed partial class CheckListFilter
    {
        /// <summary>
        /// Adds the checked options to the owning dialog. If some are already present by id or
        /// name, it first asks through a three-button dialog whether to replace them, keep them, or
        /// cancel. Cancelling returns before OwnerWindow.Close, so the picker stays open with its
        /// checks intact.
        /// </summary>
        internal void Confirm()
        {
            // The DelegateCache fields are filled on first use through ?? and reused afterwards.
            // The Where keeps pairs whose option is checked, and the Select turns each pair into
            // its ItemRecord.
            List<ItemRecord> checkedItems = CheckedPairs.Where(DelegateCache.CheckedOptionTest ?? (DelegateCache.CheckedOptionTest = DelegateCache.Instance.IsOptionChecked)).Select(DelegateCache.CheckedOptionValue ?? (DelegateCache.CheckedOptionValue = DelegateCache.Instance.OptionValue)).ToList();
            // Predicate caches a delegate to this instance's IsInSelection. The result is the
            // checked items whose id, or whose name ignoring case, is already in Dialog.entries.
            List<ItemRecord> duplicates = checkedItems.Where(Predicate ?? (Predicate = this.IsInSelection)).ToList();
            bool replace = false;
            if (duplicates.Count > 0)
            {
                // At most five duplicate names are listed by name.
                string names = string.Join(Resources.Strings.Bz(), duplicates.Take(5).Select(DelegateCache.OptionTextSelector ?? (DelegateCache.OptionTextSelector = DelegateCache.Instance.OptionText)));
                // The rest are only counted. For example, 7 duplicates list the first 5 names, and
                // the Lang.T text carries 7 - 5 = 2. With 5 or fewer, the fixed Strings.p() suffix
                // is used.
                string nameList = names + (duplicates.Count <= 5 ? Resources.Strings.p() : QUANOVIO.Shared.Lang.T($"{Resources.Strings.aGf()}{duplicates.Count - 5}{Resources.Strings.Tb()}", $"{Resources.Strings.aIG()}{duplicates.Count - 5}{Resources.Strings.dy()}"));
                int choice = Dialog.ShowButtonDialog(OwnerWindow, QUANOVIO.Shared.Lang.T(Resources.Strings.CPv(), Resources.Strings.CPW()), QUANOVIO.Shared.Lang.T($"{Resources.Strings.clD()}{duplicates.Count}{Resources.Strings.cld()}{nameList}{Resources.Strings.clE()}", $"{Resources.Strings.cle()}{duplicates.Count}{Resources.Strings.clF()}{nameList}{Resources.Strings.clf()}"), new string[]
                {
                    QUANOVIO.Shared.Lang.T(Resources.Strings.aiH(), Resources.Strings.aih()),
                    QUANOVIO.Shared.Lang.T(Resources.Strings.aiK(), Resources.Strings.aik()),
                    QUANOVIO.Shared.Lang.T(Resources.Strings.BR(), Resources.Strings.Br())
                });
                // A negative result (dialog dismissed) or the third button cancels. The picker
                // then stays open and nothing is added.
                if (choice < 0 || choice == 2)
                {
                    return;
                }
                // Only the first button passes true to AddOrUpdateEntries. The second passes false.
                replace = choice == 0;
            }
            // With no duplicates, replace stays false and the dialog is never shown. Either way,
            // the picker is closed before the entries are added.
            OwnerWindow.Close();
            Dialog.AddOrUpdateEntries(checkedItems, replace);
        }
        /// <summary>
        /// Builds a matcher around the item and tests every current entry. Either the ElementId is
        /// equal, or the name is equal under current-culture ignore-case comparison.
        /// </summary>
        internal bool IsInSelection(ItemRecord item)
        {
            return Dialog.entries.Any(new Func<EntryState, bool>(new IdOrNameMatcher
            {
                Target = item
            }.MatchesTarget));
        }
        /// <summary>
        /// Escape closes the picker without adding anything. Marking the event handled stops it
        /// from reaching other key handlers.
        /// </summary>
        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                OwnerWindow.Close();
            }
        }
    }
    /// <summary>
    /// One instance per row of the check list. RowIndex is the row's position in
    /// Context.CheckedPairs, and Context.Indices[0] is the shared anchor row, with a negative value
    /// meaning no anchor yet.
    /// </summary>
    sealed class RangeCheckHandler
    {
        public int RowIndex;
        public CheckBox CheckBox = null!;
        public CheckListFilter Context = null!;
        internal void OnRowClick(object sender, MouseButtonEventArgs e)
        {
            // A plain click, or a Shift-click before any anchor exists, only records this row as
            // the anchor. The click then goes on to toggle its own box normally.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0 || Context.Indices[0] < 0)
            {
                Context.Indices[0] = RowIndex;
                return;
            }
            // The Shift-click is marked handled so that the range code below decides the new
            // state.
            e.Handled = true;
            // Every row in the range gets the inverse of this row's current state. For example,
            // with the anchor at row 2 and an unchecked row 5 Shift-clicked, rows 2 to 5 all
            // become checked. The anchor itself does not move.
            bool check = !CheckBox.IsChecked.GetValueOrDefault();
            // Min and Max make the range inclusive in either direction, so clicking above the
            // anchor works the same as clicking below it.
            for (int index = Math.Min(Context.Indices[0], RowIndex); index <= Math.Max(Context.Indices[0], RowIndex); index++)
            {
                // Rows hidden by the list's filter are skipped, so a range only changes items the
                // user can see.
                if (Context.CheckedPairs[index].Key.Visibility == Visibility.Visible)
                {
                    Context.CheckedPairs[index].Key.IsChecked = check;
                }
            }
        }
    }
    /// <summary>
    /// Closure over one ItemRecord. It matches an entry by equal ElementId, or by name under
    /// current-culture ignore-case comparison.
    /// </summary>
    sealed class IdOrNameMatcher
    {
        public ItemRecord Target = null!;
        internal bool MatchesTarget(EntryState entry)
        {
            return entry.ElementId == Target.Id || string.Equals(entry.Name, Target.Name, StringComparison.CurrentCultureIgnoreCase);
        }
    }
    /// <summary>
    /// Gives separate id and name tests for the same target, so a caller can try one test before
    /// the other.
    /// </summary>
    sealed class ItemMatcher
    {
        public ItemRecord Target = null!;
        internal bool MatchesId(EntryState entry)
        {
            return entry.ElementId == Target.Id;
        }
        internal bool MatchesName(EntryState entry)
        {
            return string.Equals(entry.Name, Target.Name, StringComparison.CurrentCultureIgnoreCase);
        }
    }
    /// <summary>
    /// Handles only Escape, closing Dialog without touching Result. A close through Escape
    /// therefore keeps whatever Result already held.
    /// </summary>
    sealed class EnterKeyCloser
    {
        public int Result;
        public Window Dialog = null!;
        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Dialog.Close();
            }
        }
    }
    /// <summary>
    /// Copies its own Result into the shared closer before closing the window. The closer's Result
    /// then records which action closed the dialog.
    /// </summary>
    sealed class CloseWindowAction
    {
        public int Result;
        public EnterKeyCloser Closer = null!;
        internal void Execute()
        {
            Closer.Result = Result;
            Closer.Dialog.Close();
        }
    }
    /// <summary>
    /// Shared state for one context menu acting on the row indices in Rows. The color swatch
    /// handlers reach Menu, Owner and Rows through this object.
    /// </summary>
    sealed class ContextMenuHandlers
    {
        public ContextMenu Menu = null!;
        public BackgroundSettingsPanel Owner = null!;
        public List<int> Rows = null!;
        /// <summary>
        /// Passing null to ApplyColor removes the color from the selected rows only.
        /// </summary>
        internal void OnClearColorClick(object sender, RoutedEventArgs e)
        {
            Owner.ApplyColor(Rows, null);
        }
        /// <summary>
        /// Reset clears both override dictionaries for every row, not just Rows, then reapplies the
        /// color buffer once.
        /// </summary>
        internal void OnResetClick(object sender, RoutedEventArgs e)
        {
            Owner.colorOverridesByKey.Clear();
            Owner.colorOverridesByIndex.Clear();
            Owner.ApplyColorBuffer();
        }
    }
    /// <summary>
    /// One instance per color swatch in the menu. The menu is closed before the color is applied to
    /// the shared row list.
    /// </summary>
    sealed class ColorPickHandler2
    {
        public Color Color;
        public ContextMenuHandlers Handlers = null!;
        internal void OnColorPick(object sender, MouseButtonEventArgs e)
        {
            Handlers.Menu.IsOpen = false;
            Handlers.Owner.ApplyColor(Handlers.Rows, Color);
        }
    }
    /// <summary>
    /// Wraps GetElementKey with a fixed MeshModel, so it can serve as a Func&lt;int, string&gt;.
    /// </summary>
    sealed class LabelResolver
    {
        public MeshModel Source = null!;
        internal string GetLabel(int index)
        {
            return GetElementKey(Source, index);
        }
    }
    /// <summary>
    /// An index is available only when it is not in ExcludedIndices and is below
    /// Source.Bounds.Count.
    /// </summary>
    sealed class UnassignedFilter
    {
        public HashSet<int> ExcludedIndices = null!;
        public MeshModel Source = null!;
        internal bool IsAvailable(int index)
        {
            return !ExcludedIndices.Contains(index) && index < Source.Bounds.Count;
        }
    }
    /// <summary>
    /// Captures the Scene and owner Version current when the load is requested. SceneApplier
    /// compares these with the owner's state when the result comes back.
    /// </summary>
    sealed class SceneLoader2
    {
        public MeshModel Scene = null!;
        public List<long> Ids = null!;
        public List<long> ExtraIds = null!;
        public BackgroundSettingsPanel Owner = null!;
        public int Version;
        internal void Load(Autodesk.Revit.UI.UIApplication uiApp)
        {
            SceneApplier applier = new SceneApplier();
            applier.Loader = this;
            // ApplyFilters writes its unmatched count through out straight into the applier's
            // UnmatchedCount field.
            applier.Elements = SceneManager.ApplyFilters(uiApp, Scene, Ids, this.ExtraIds, out applier.UnmatchedCount);
            Owner.PostToUi(applier.Apply);
        }
    }
    /// <summary>
    /// Merges reloaded filter groups into the owner's entries, then reports a status line. The
    /// status gives the entry count and row total, plus optional notes for removed and unmatched
    /// filters.
    /// </summary>
    sealed class SceneApplier
    {
        public List<GroupRecord> Elements = null!;
        public int UnmatchedCount;
        public SceneLoader2 Loader = null!;
        internal void Apply()
        {
            // The filter is created before the stale check, but its ElementMap is only filled once
            // the result is known to be current.
            UnmatchedFilter unmatched = new UnmatchedFilter
            {
                Applier = this
            };
            // If the viewed scene changed, or a newer load raised pendingVersion, the result is
            // dropped silently.
            if (Loader.Scene != Loader.Owner.sceneHost.Scene || Loader.Version != Loader.Owner.pendingVersion)
            {
                return;
            }
            // A null result sets a status message and changes no entries.
            if (Elements == null)
            {
                Loader.Owner.SetStatus(QUANOVIO.Shared.Lang.T(Resources.Strings.clG(), Resources.Strings.clg()));
                return;
            }
            // Keys the returned groups by StatValue, which is compared with entry ElementId below.
            // Keys must be unique, because ToDictionary throws on a repeated key.
            unmatched.ElementMap = Elements.ToDictionary(DelegateCache.StatValueSelector ?? (DelegateCache.StatValueSelector = DelegateCache.Instance.StatValue));
            // An entry is removed only when its id was part of the request but no group came back
            // for it. Entries outside Ids are kept. ToList materialises the list before
            // RemoveFilters changes entries.
            List<EntryState> removed = Loader.Owner.entries.Where(unmatched.IsUnmatched).ToList();
            Loader.Owner.RemoveFilters(removed, false);
            foreach (EntryState entry in Loader.Owner.entries)
            {
                GroupRecord record;
                // Matched entries take the group's label as their name and the group's indices as
                // their elements.
                if (unmatched.ElementMap.TryGetValue(entry.ElementId, out record))
                {
                    entry.Name = record.Label;
                    Loader.Owner.SetFilterElements(entry, record.Indices, Loader.Scene);
                }
            }
            Loader.Owner.ApplyFilterVisibility();
            Loader.Owner.RebuildSlotRows();
            Loader.Owner.SyncCheckStates();
            Loader.Owner.RefreshRows();
            Loader.Owner.ApplyColorBuffer();
            // Total rows is the sum of RowCount over all remaining entries.
            int rowCount = Loader.Owner.entries.Sum(DelegateCache.RowIndexSelector ?? (DelegateCache.RowIndexSelector = DelegateCache.Instance.RowCount));
            string summary = QUANOVIO.Shared.Lang.T($"{Resources.Strings.ag()}{Loader.Owner.entries.Count}{Resources.Strings.clH()}{rowCount.ToString(Resources.Strings.zJ())}{Resources.Strings.Tb()}", $"{Loader.Owner.entries.Count}{Resources.Strings.clh()}{rowCount.ToString(Resources.Strings.zJ())}{Resources.Strings.clI()}");
            // Each note is added only when its count is positive. Otherwise the fixed Strings.p()
            // value is appended.
            string removedNote = removed.Count <= 0 ? Resources.Strings.p() : QUANOVIO.Shared.Lang.T($"{Resources.Strings.cli()}{removed.Count}{Resources.Strings.clJ()}", $"{Resources.Strings.clj()}{removed.Count}{Resources.Strings.clK()}");
            string unmatchedNote = UnmatchedCount <= 0 ? Resources.Strings.p() : QUANOVIO.Shared.Lang.T($"{Resources.Strings.clk()}{UnmatchedCount}{Resources.Strings.QW()}", $"{Resources.Strings.om()}{UnmatchedCount}{Resources.Strings.clL()}");
            Loader.Owner.SetStatus(summary + removedNote + unmatchedNote);
        }
    }
    sealed class UnmatchedFilter
    {
        public Dictionary<long, GroupRecord> ElementMap = null!;
        public SceneApplier Applier = null!;
        internal bool IsUnmatched(EntryState entry)
        {
            return Applier.Loader.Ids.Contains(entry.ElementId) && !ElementMap.ContainsKey(entry.ElementId);
        }
    }
    /// <summary>
    /// Closure data for a parameter reload. GetIndex and LookupIndex both index IndexByName
    /// directly, and IndexSelector caches a delegate to LookupIndex on first use.
    /// </summary>
    sealed class ParameterLoader
    {
        public Dictionary<string, int> IndexByName = null!;
        public List<long> Ids = null!;
        public BackgroundSettingsPanel Owner = null!;
        public MeshModel Scene = null!;
        public int Version;
        public Func<string, int> IndexLookup = null!;
        public Func<string, int> IndexSelector = null!;
        internal int GetIndex(string name)
        {
            return IndexByName[name];
        }
        internal void Load(Autodesk.Revit.UI.UIApplication uiApp)
        {
            ParameterApplier applier = new ParameterApplier
            {
                Loader = this,
                Elements = SceneManager.GetChangedMatches(uiApp, Ids)
            };
            Owner.PostToUi(applier.Apply);
        }
        internal int LookupIndex(string name)
        {
            return IndexByName[name];
        }
    }
    /// <summary>
    /// Updates each matching entry's element set from changed contacts.
    /// </summary>
    sealed class ParameterApplier
    {
        public List<ContactRecord> Elements = null!;
        public ParameterLoader Loader = null!;
        internal void Apply()
        {
            // A stale scene or version, a null result, or an empty result all end the method with
            // no refresh.
            if (Loader.Scene != Loader.Owner.sceneHost.Scene || Loader.Version != Loader.Owner.pendingVersion || Elements == null || Elements.Count == 0)
            {
                return;
            }
            foreach (ContactRecord contact in Elements)
            {
                // Finds the entry by ElementId. A contact with no matching entry is skipped.
                EntryState entry = Loader.Owner.entries.FirstOrDefault(new ItemIdMatcher
                {
                    Element = contact
                }.MatchesId);
                if (entry != null)
                {
                    // A new set is built so the edits below do not modify entry.Tags while it is
                    // being read.
                    HashSet<string> tags = new HashSet<string>(entry.Tags);
                    // Each tag is the CMN prefix followed by a key. Forward keys are removed first
                    // and backward keys added after, so a key in both lists ends up present. For
                    // example, {P1, P2} with forward {2} and backward {3} becomes {P1, P3}.
                    foreach (long forwardKey in contact.ForwardKeys)
                    {
                        tags.Remove(Resources.Strings.CMN() + forwardKey);
                    }
                    foreach (long backwardKey in contact.BackwardKeys)
                    {
                        tags.Add(Resources.Strings.CMN() + backwardKey);
                    }
                    // Tags without an index are filtered out before the lookup, so LookupIndex
                    // never meets a missing key.
                    Loader.Owner.SetFilterElements(entry, tags.Where(Loader.IndexByName.ContainsKey).Select(Loader.IndexSelector ?? (Loader.IndexSelector = new Func<string, int>(Loader.LookupIndex))).ToList(), Loader.Scene);
                }
            }
            Loader.Owner.ApplyFilterVisibility();
            Loader.Owner.RebuildSlotRows();
            Loader.Owner.SyncCheckStates();
            Loader.Owner.RefreshRows();
            Loader.Owner.ApplyColorBuffer();
        }
    }
    sealed class ItemIdMatcher
    {
        public ContactRecord Element = null!;
        internal bool MatchesId(EntryState entry)
        {
            return entry.ElementId == Element.Id;
        }
    }
    /// <summary>
    /// Fetches all filter infos with the UIApplication and hands the result to SheetApplier.
    /// </summary>
    sealed class SheetLoader
    {
        public BackgroundSettingsPanel Owner = null!;
        public List<EntryState> Items = null!;
        internal void Load(Autodesk.Revit.UI.UIApplication uiApp)
        {
            SheetApplier applier = new SheetApplier
            {
                Loader = this,
                Sheets = SceneManager.GetFilterInfos(uiApp)
            };
            Owner.PostToUi(applier.Apply);
        }
    }
    /// <summary>
    /// Restores saved entries against the current filter list, matching by id first and by name
    /// second.
    /// </summary>
    sealed class SheetApplier
    {
        public List<ItemRecord> Sheets = null!;
        public SheetLoader Loader = null!;
        internal void Apply()
        {
            // isDirty is set even when the method returns early.
            Loader.Owner.isDirty = true;
            // Restoration runs only when the result is not null and the owner has no entries yet.
            if (Sheets == null || Loader.Owner.entries.Count > 0)
            {
                return;
            }
            foreach (EntryState item in Loader.Items)
            {
                NameMatcher matcher = new NameMatcher
                {
                    Item = item
                };
                MatchHolder holder = new MatchHolder
                {
                    Match = Sheets.FirstOrDefault(matcher.MatchesId) ?? Sheets.FirstOrDefault(matcher.MatchesName)
                };
                // Skips a match whose id is already present. If two saved items resolve to the
                // same filter, only the first is added.
                if (holder.Match != null && !Loader.Owner.entries.Any(holder.MatchesItem))
                {
                    // The saved item itself is updated to the matched id and name, and that same
                    // object is added.
                    matcher.Item.ElementId = holder.Match.Id;
                    matcher.Item.Name = holder.Match.Name;
                    Loader.Owner.entries.Add(matcher.Item);
                }
            }
            // With nothing restored, the empty set is saved and slot rows are rebuilt.
            // ApplyFilterChanges is not called.
            if (Loader.Owner.entries.Count == 0)
            {
                Loader.Owner.SaveFilters();
                Loader.Owner.RebuildSlotRows();
                return;
            }
            Loader.Owner.ApplyFilterChanges(Loader.Owner.entries.Select(DelegateCache.RowLongSelector ?? (DelegateCache.RowLongSelector = DelegateCache.Instance.RowKeyValue)).ToList());
        }
    }
    sealed class NameMatcher
    {
        public EntryState Item = null!;
        internal bool MatchesId(ItemRecord record)
        {
            return record.Id == Item.ElementId;
        }
        internal bool MatchesName(ItemRecord record)
        {
            return string.Equals(record.Name, Item.Name, StringComparison.CurrentCultureIgnoreCase);
        }
    }
    sealed class MatchHolder
    {
        public ItemRecord Match = null!;
        internal bool MatchesItem(EntryState entry)
        {
            return entry.ElementId == Match.Id;
        }
    }
    /// <summary>
    /// Per-entry handlers sharing the entry, its checkbox and its slider.
    /// </summary>
    sealed class ItemHandlers
    {
        public EntryState Item = null!;
        public CheckBox CheckBox = null!;
        public Slider Slider = null!;
        public BackgroundSettingsPanel Owner = null!;
        internal void OnCheckChanged(object sender, RoutedEventArgs e)
        {
            // An unchecked box means suppressed. A null IsChecked counts as unchecked.
            Item.IsSuppressed = !CheckBox.IsChecked.GetValueOrDefault();
            // Stamp takes the next value of the owner's pageSize counter, so a later change gets a
            // larger stamp.
            Item.Stamp = ++Owner.pageSize;
            Owner.ApplyFilterVisibility();
            Owner.SyncCheckStates();
            Owner.RefreshRows();
        }
        internal void OnItemClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Owner.ShowSlotMenu(Item);
        }
        internal void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The weight is the inverse of the slider. For example, a slider at 30 stores 70,
            // while the tooltip shows 30.
            Item.OverrideWeight = 100 - (int)Slider.Value;
            Slider.ToolTip = QUANOVIO.Shared.Lang.T(Resources.Strings.CpT(), Resources.Strings.Cpt()) + (int)Slider.Value + Resources.Strings.Sd();
            Owner.ApplyColorBuffer();
        }
        /// <summary>
        /// Removes only this entry, passing true to RemoveFilters.
        /// </summary>
        internal void OnSingleItemClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Owner.RemoveFilters(new List<EntryState>
            {
                Item
            }, true);
        }
    }
    /// <summary>
    /// One instance per menu target. It moves the shared entry to its Index.
    /// </summary>
    sealed class ItemMenuHandler
    {
        public int Index;
        public ItemHandlers Handlers = null!;
        internal void OnMenuClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Handlers.Owner.MoveSection(Handlers.Item, Index);
        }
    }
    /// <summary>
    /// Clearing sets the entry's color to null, makes the frame transparent, and reapplies the
    /// buffer.
    /// </summary>
    sealed class ClearColorHandler
    {
        public EntryState Item = null!;
        public ContextMenu Menu = null!;
        public BackgroundSettingsPanel Owner = null!;
        internal void OnClearColor(object sender, RoutedEventArgs e)
        {
            Item.OverrideColor = null;
            Item.Frame.Background = Brushes.Transparent;
            Owner.ApplyColorBuffer();
        }
    }
    /// <summary>
    /// Sets the color on both the entry and its frame, closes the menu, then reapplies the buffer.
    /// </summary>
    sealed class ApplyColorHandler
    {
        public Color Color;
        public ClearColorHandler Handlers = null!;
        internal void OnApplyColor(object sender, MouseButtonEventArgs e)
        {
            Handlers.Item.OverrideColor = Color;
            Handlers.Item.Frame.Background = ToBrush(Color);
            Handlers.Menu.IsOpen = false;
            Handlers.Owner.ApplyColorBuffer();
        }
    }
    /// <summary>
    /// Shared helper for group rows over one MeshModel.
    /// </summary>
    sealed class GroupHelper
    {
        public MeshModel Source = null!;
        public BackgroundSettingsPanel Owner = null!;
        public Func<int, string> LabelFunc = null!;
        internal string GetLabel(int index)
        {
            // A null Bounds name falls back to the fixed Strings.p() value.
            return Source.Bounds[index].Name ?? Resources.Strings.p();
        }
        /// <summary>
        /// True when no group row already uses the key.
        /// </summary>
        internal bool IsNameAvailable(string key)
        {
            return !Owner.groupRows.Any(new IdMatcher
            {
                Id = key
            }.MatchesId);
        }
        /// <summary>
        /// Checks or unchecks the given rows, then hides or shows all of their members in one
        /// SetItemsHidden call.
        /// </summary>
        internal void SetRowsChecked(List<int> rowIndices, bool isChecked)
        {
            List<int> members = new List<int>();
            foreach (int rowIndex in rowIndices)
            {
                Owner.groupRows[rowIndex].RowCheck.IsChecked = isChecked;
                members.AddRange(Owner.groupRows[rowIndex].MemberIndexes);
            }
            Owner.sceneHost.SetItemsHidden(members, !isChecked);
            Owner.RefreshRows();
        }
    }
    sealed class RowHandlers
    {
        public CheckBox CheckBox = null!;
        public GroupRow Row = null!;
        public Slider Slider = null!;
        public Border Border = null!;
        public Grid Grid = null!;
        public string Name = null!;
        public GroupHelper Helper = null!;
        /// <summary>
        /// Applies this row's state to every row GetRelatedRows returns. All members are then
        /// hidden or shown together.
        /// </summary>
        internal void OnGroupCheck(object sender, RoutedEventArgs e)
        {
            bool isChecked = CheckBox.IsChecked.GetValueOrDefault();
            List<int> members = new List<int>();
            foreach (GroupRow row in Helper.Owner.GetRelatedRows(Row))
            {
                row.RowCheck.IsChecked = isChecked;
                members.AddRange(row.MemberIndexes);
            }
            Helper.Owner.sceneHost.SetItemsHidden(members, !isChecked);
            Helper.Owner.RefreshRows();
        }
        internal void OnRowClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Helper.Owner.ShowGroupMenu(Row);
        }
        /// <summary>
        /// isExpanded acts as a reentry guard. Setting the other rows' slider values raises their
        /// ValueChanged events, which would call back here, and the guard makes those calls return
        /// at once. ApplyColorBuffer then runs once at the end.
        /// </summary>
        internal void OnRowSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (Helper.Owner.isExpanded)
            {
                return;
            }
            Helper.Owner.isExpanded = true;
            int value = (int)Slider.Value;
            foreach (GroupRow row in Helper.Owner.GetRelatedRows(Row))
            {
                // Each related key stores the inverse of the slider. For example, a slider at 25
                // stores 75.
                Helper.Owner.sliderValueByName[row.Key] = 100 - value;
                // This row's own slider already holds the value, so only the other rows' sliders
                // are set.
                if (row.RowSlider != Slider)
                {
                    row.RowSlider.Value = value;
                }
                row.RowSlider.ToolTip = QUANOVIO.Shared.Lang.T(Resources.Strings.CpT(), Resources.Strings.Cpt()) + value + Resources.Strings.Sd();
            }
            Helper.Owner.isExpanded = false;
            Helper.Owner.ApplyColorBuffer();
        }
        /// <summary>
        /// Selects rows, with collapsedNames holding the selected keys and focusIndex holding the
        /// anchor row. Clicks inside a checkbox, slider or the color Border are ignored. The walk
        /// goes up from the click source until it reaches this row's Grid.
        /// </summary>
        internal void OnRowSelect(object sender, MouseButtonEventArgs e)
        {
            DependencyObject dependencyObject = e.OriginalSource as DependencyObject;
            while (dependencyObject != null && dependencyObject != Grid)
            {
                if (dependencyObject is System.Windows.Controls.CheckBox || dependencyObject is System.Windows.Controls.Slider || dependencyObject == Border)
                {
                    return;
                }
                // VisualTreeHelper.GetParent only accepts Visual or Visual3D elements, so other
                // elements, such as text content, are walked through their logical parent.
                dependencyObject = dependencyObject is System.Windows.Media.Visual || dependencyObject is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(dependencyObject) : LogicalTreeHelper.GetParent(dependencyObject);
            }
            int rowIndex = Helper.Owner.groupRows.IndexOf(Row);
            ModifierKeys modifiers = Keyboard.Modifiers;
            // Shift with an anchor selects the inclusive range between the anchor and this row,
            // replacing the selection unless Ctrl is also held. The anchor does not move.
            if ((modifiers & ModifierKeys.Shift) != 0 && Helper.Owner.focusIndex >= 0)
            {
                if ((modifiers & ModifierKeys.Control) == 0)
                {
                    Helper.Owner.collapsedNames.Clear();
                }
                for (int index = Math.Min(Helper.Owner.focusIndex, rowIndex); index <= Math.Max(Helper.Owner.focusIndex, rowIndex); index++)
                {
                    Helper.Owner.collapsedNames.Add(Helper.Owner.groupRows[index].Key);
                }
            }
            else if ((modifiers & ModifierKeys.Control) != 0)
            {
                // Ctrl toggles this row's key and moves the anchor here.
                if (!Helper.Owner.collapsedNames.Remove(Name))
                {
                    Helper.Owner.collapsedNames.Add(Name);
                }
                Helper.Owner.focusIndex = rowIndex;
            }
            else
            {
                // A plain click selects only this row. Clicking the row that is already the sole
                // selection clears the selection instead.
                bool wasOnlySelected = Helper.Owner.collapsedNames.Count == 1 && Helper.Owner.collapsedNames.Contains(Name);
                Helper.Owner.collapsedNames.Clear();
                if (!wasOnlySelected)
                {
                    Helper.Owner.collapsedNames.Add(Name);
                }
                Helper.Owner.focusIndex = rowIndex;
            }
            Helper.Owner.RefreshRowColors();
        }
    }
    /// <summary>
    /// Closure that matches a group row whose Key equals Id.
    /// </summary>
    sealed class IdMatcher
    {
        public string Id = null!;
        internal bool MatchesId(GroupRow row)
        {
            return row.Key == Id;
        }
    }
    /// <summary>
    /// Removes each row's entry in colorByName and makes its border transparent, then reapplies the
    /// buffer once.
    /// </summary>
    sealed class ColorClearHandler
    {
        public List<GroupRow> Rows = null!;
        public BackgroundSettingsPanel Owner = null!;
        public ContextMenu Menu = null!;
        internal void OnClearColor(object sender, RoutedEventArgs e)
        {
            foreach (GroupRow row in Rows)
            {
                Owner.colorByName.Remove(row.Key);
                row.RowBorder.Background = Brushes.Transparent;
            }
            Owner.ApplyColorBuffer();
        }
    }
    /// <summary>
    /// Stores the color under each row's key and paints its border, then closes the menu and
    /// reapplies the buffer.
    /// </summary>
    sealed class ColorApplyHandler
    {
        public Color Color;
        public ColorClearHandler Handler = null!;
        internal void OnApplyColor(object sender, MouseButtonEventArgs e)
        {
            foreach (GroupRow row in Handler.Rows)
            {
                Handler.Owner.colorByName[row.Key] = Color;
                row.RowBorder.Background = ToBrush(Color);
            }
            Handler.Menu.IsOpen = false;
            Handler.Owner.ApplyColorBuffer();
        }
    }
    sealed class ToggleHandlers
    {
        public BackgroundSettingsPanel Owner = null!;
        public Border Label = null!;
        /// <summary>
        /// forceMinAlpha follows the pin checkbox. A null IsChecked counts as false.
        /// </summary>
        internal void OnCheckToggle(object sender, RoutedEventArgs e)
        {
            Owner.forceMinAlpha = Owner.pinCheck.IsChecked.GetValueOrDefault();
            Owner.ApplyColorBuffer();
        }
        /// <summary>
        /// Switches between two selection modes. Leaving the alternate mode runs the Gamma command.
        /// Entering it needs a non-empty idMap: the idMap keys are selected, AlphaLower is run, and
        /// the selection is cleared. An empty or null idMap returns before the label text changes.
        /// </summary>
        internal void ToggleSelectionMode()
        {
            if (Owner.isAlternateMode)
            {
                Owner.sceneHost.ExecuteSelectionCommand(LetterGroup.Gamma);
                Owner.isAlternateMode = false;
            }
            else
            {
                if (Owner.idMap == null || Owner.idMap.Count == 0)
                {
                    return;
                }
                Owner.sceneHost.SetSelection(Owner.idMap.Keys, false);
                Owner.sceneHost.ExecuteSelectionCommand(LetterGroup.AlphaLower);
                Owner.sceneHost.ClearSelection();
                Owner.isAlternateMode = true;
            }
            ((TextBlock)Label.Child).Text = Owner.isAlternateMode ? QUANOVIO.Shared.Lang.T(Resources.Strings.CQA(), Resources.Strings.Cnt()) : QUANOVIO.Shared.Lang.T(Resources.Strings.CpZ(), Resources.Strings.Cpz());
        }
        /// <summary>
        /// Flips isFilterActive only when idMap has entries. The reset button text is updated to
        /// match, and the buffer is reapplied.
        /// </summary>
        internal void ToggleSortOrder()
        {
            if (Owner.idMap == null || Owner.idMap.Count == 0)
            {
                return;
            }
            Owner.isFilterActive = !Owner.isFilterActive;
            ((TextBlock)Owner.resetButton.Child).Text = Owner.isFilterActive ? QUANOVIO.Shared.Lang.T(Resources.Strings.CQb(), Resources.Strings.CQC()) : QUANOVIO.Shared.Lang.T(Resources.Strings.CQa(), Resources.Strings.CQB());
            Owner.ApplyColorBuffer();
        }
    }
    /// <summary>
    /// Passes Force to RebuildWithMode and hands the result to ReloadApplier through PostToUi.
    /// </summary>
    sealed class ReloadHandler
    {
        public bool Force;
        public BackgroundSettingsPanel Owner = null!;
        internal void Load(Autodesk.Revit.UI.UIApplication uiApp)
        {
            ReloadApplier applier = new ReloadApplier
            {
                Loader = this,
                Result = SceneManager.RebuildWithMode(uiApp, Force)
            };
            Owner.PostToUi(applier.Apply);
        }
    }
}
