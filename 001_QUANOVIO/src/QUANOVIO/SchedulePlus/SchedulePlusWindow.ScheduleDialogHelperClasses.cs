/*
 * These classes are nested in SchedulePlusWindow. Each holds captured state for dialog event
 * handlers and LINQ predicates: the creator assigns the public fields, and the small methods are
 * then used as handlers or filters. Shared state mostly lives on the owning window, through fields
 * such as closeMode, currentProfileName, reservationPlan.SaveNameClash, dialogWindow and
 * discardNextPreload, and the static isRevitWaiting flag. Several handlers only invoke a delegate
 * field (OnChanged, OnAccept, OnCancel, OnOptionChanged), so those delegates must be assigned
 * before any event fires. CopyOptionsDialog hands its selection to a CopyAction delegate whose
 * parameter list matches ScheduleCopier.CopySchedules.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// Maps DataGrid cells to integer positions through two dictionaries that the creator
        /// fills. Call IsCellMapped before GetCellIndex, because the dictionary indexers throw
        /// KeyNotFoundException for unknown keys.
        /// </summary>
        private sealed class CellIndexMapper
        {
            public Dictionary<System.Windows.Controls.DataGridColumn, int> ColumnIndexes;
            public Dictionary<System.Data.DataRowView, int> RowIndexes;
            internal bool IsCellMapped(System.Windows.Controls.DataGridCellInfo cell)
            {
                // Item is cast to DataRowView, so a cell holding any other item type throws
                // InvalidCastException here instead of returning false. Both keys must be present:
                // a known column on an unknown row gives false.
                return ColumnIndexes.ContainsKey(cell.Column) && RowIndexes.ContainsKey((System.Data.DataRowView)cell.Item);
            }

            internal RevitBridge.RowColumn<int, int> GetCellIndex(System.Windows.Controls.DataGridCellInfo cell)
            {
                // Builds the pair in row, column order. For example, a cell on the row mapped to 3
                // and the column mapped to 5 gives (3, 5).
                return new RevitBridge.RowColumn<int, int>(RowIndexes[(System.Data.DataRowView)cell.Item], ColumnIndexes[cell.Column]);
            }
        }
        
        /// <summary>
        /// State for a custom option dialog. Owner is the dialog Window itself, the brushes and
        /// template style its buttons, and Parent is the window whose close mode it updates.
        /// </summary>
        private sealed class DialogState
        {
            public Window Owner;
            public System.Windows.Media.Brush DefaultForeground;
            public System.Windows.Media.Brush ActiveBackground;
            public System.Windows.Media.Brush InactiveBackground;
            public System.Windows.Media.Brush BorderColor;
            public ControlTemplate ButtonTemplate;
            public CheckBox CloseModeCheck;
            public SchedulePlusWindow Parent;
            public Action OnConfirm;
            public bool? DialogResultValue;
            public Button WorksetButton;

            /// <summary>
            /// DragMove throws InvalidOperationException unless the left mouse button is down. The
            /// empty catch lets this handler sit on any mouse event without crashing.
            /// </summary>
            internal void DragWindow(object sender, MouseButtonEventArgs e) { try { Owner.DragMove(); } catch { } }

            /// <summary>
            /// Builds a card-style button holding a bold title and an optional wrapped description.
            /// The active variant uses white text, ActiveBackground and no border; the inactive
            /// variant uses DefaultForeground, InactiveBackground and a 1-unit border.
            /// </summary>
            internal Button CreateOptionButton(string title, string description, bool isActive)
            {
                var foreground = isActive ? (System.Windows.Media.Brush)Brushes.White : DefaultForeground;
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = foreground });
                // A null or empty description leaves the title as the panel's only child, so
                // Children[0] is always the title TextBlock, and RefreshWorksetButton relies on
                // that position.
                if (!string.IsNullOrEmpty(description))
                    panel.Children.Add(new TextBlock
                    {
                        Text = description,
                        FontSize = 11.5,
                        Opacity = 0.85,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 3, 0, 0),
                        Foreground = foreground
                    });
                return new Button
                {
                    Content = panel,
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 8),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Background = isActive ? ActiveBackground : InactiveBackground,
                    BorderBrush = BorderColor,
                    BorderThickness = new Thickness(isActive ? 0 : 1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Template = ButtonTemplate
                };
            }

            /// <summary>
            /// Copies the checkbox state into the static isRevitWaiting flag, then derives the
            /// parent's close mode. It is HostSwap only when the box is checked and
            /// HostSwap.Available is true, otherwise None. A null checkbox counts as unchecked.
            /// </summary>
            internal void UpdateCloseMode()
            {
                SchedulePlusWindow.isRevitWaiting = CloseModeCheck != null && CloseModeCheck.IsChecked == true;
                Parent.closeMode = SchedulePlusWindow.isRevitWaiting && QUANOVIO.Shared.HostSwap.Available
                    ? QUANOVIO.Shared.HostCloseMode.HostSwap : QUANOVIO.Shared.HostCloseMode.None;
            }

            /// <summary>
            /// Runs the confirm callback first, then records a true result and closes. If OnConfirm
            /// throws, neither the result nor the close happens.
            /// </summary>
            internal void ConfirmAndClose(object sender, RoutedEventArgs e) { OnConfirm.Invoke(); DialogResultValue = true; Owner.Close(); }

            /// <summary>
            /// Opens the workset skip picker with link paths from the active document. Only when
            /// Pick returns true is the workset button's title rewritten.
            /// </summary>
            internal void RefreshWorksetButton(object sender, RoutedEventArgs e)
            {
                Document document = null;
                // Any failure while reading the active document leaves document null, and null is
                // still passed to HostLinkPaths.
                try { document = Parent.uiApplication?.ActiveUIDocument?.Document; } catch { }
                if (QUANOVIO.Shared.WorksetSkip.Pick(Owner,
                        QUANOVIO.Shared.WorksetSkip.HostLinkPaths(document), Strings.aXk()))
                    ((TextBlock)((StackPanel)WorksetButton.Content).Children[0]).Text = QUANOVIO.Shared.WorksetSkip.ButtonText();
            }

            internal void CloseWindow(object sender, RoutedEventArgs e) => Owner.Close();

            /// <summary>
            /// Closes the dialog only on Escape; every other key passes through untouched.
            /// </summary>
            internal void CloseOnEnterKey(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Owner.Close(); }
        }

        
        /// <summary>
        /// Keeps a column name unless it begins with a prefix taken from the string resources or
        /// appears in ExcludedNames. A null name throws at StartsWith.
        /// </summary>
        private sealed class ColumnFilter
        {
            public HashSet<string> ExcludedNames;
            internal bool IsIncludedName(string name)
            {
                return !name.StartsWith(Strings.BT()) && !ExcludedNames.Contains(name);
            }
        }
        
        /// <summary>
        /// State for a dialog with a select radio and item list, plus an option panel that is shown
        /// only when ItemCount exceeds one. The radio and selection handlers only invoke OnChanged,
        /// so it must be set before these events are wired.
        /// </summary>
        private sealed class ScheduleDialogState
        {
            public RadioButton SelectOptionRadio;
            public ListBox ItemList;
            public SchedulePlusWindow Owner;
            public int ItemCount;
            public StackPanel OptionPanel;
            public RadioButton FirstOptionRadio;
            public RadioButton SecondOptionRadio;
            public Action OnChanged;
            public bool IsAccepted;
            public SchedulePlusWindow.DialogHost Host;

            /// <summary>
            /// The list is enabled and fully opaque only while the select radio is checked.
            /// Otherwise it is dimmed to 0.45, and its selection count is treated as 0.
            /// </summary>
            internal void UpdateSelectionState()
            {
                bool isSelecting = SelectOptionRadio != null && SelectOptionRadio.IsChecked == true;
                // Example: with three items selected and the select radio checked, the count is 3
                // and the radio label is built around that 3. With 0 or 1 selected, or when not
                // selecting, the plain label is used.
                int selectedCount = ItemList != null && isSelecting ? ItemList.SelectedItems.Count : 0;
                if (ItemList != null)
                {
                    ItemList.IsEnabled = isSelecting;
                    ItemList.Opacity = isSelecting ? 1.0 : 0.45;
                    if (SelectOptionRadio != null)
                        SchedulePlusWindow.SetContentText(SelectOptionRadio, selectedCount <= 1
                            ? QUANOVIO.Shared.Lang.T(Strings.cEF(), Strings.cEf())
                            : QUANOVIO.Shared.Lang.T(
                                Strings.cEG() + selectedCount + Strings.cEg() + selectedCount + Strings.cEH(),
                                Strings.cEh() + selectedCount + Strings.cEI() + selectedCount + Strings.cEi()));
                }

                // The option panel is touched only once the owner reports it is initialized, so
                // events fired during setup leave its visibility and labels as they were.
                if (Owner.isInitialized)
                {
                    // With ItemCount 1 the panel collapses. With ItemCount 4 it shows, and both
                    // radio labels embed 4.
                    bool hasMultiple = ItemCount > 1;
                    OptionPanel.Visibility = hasMultiple ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    if (hasMultiple)
                    {
                        SchedulePlusWindow.SetContentText(FirstOptionRadio, QUANOVIO.Shared.Lang.T(
                            Strings.cEJ() + ItemCount + Strings.Tb(),
                            Strings.cEj() + ItemCount + Strings.cEK()));
                        SchedulePlusWindow.SetContentText(SecondOptionRadio, QUANOVIO.Shared.Lang.T(
                            Strings.cEk() + ItemCount + Strings.Tb(),
                            Strings.cEL() + ItemCount + Strings.bAS()));
                    }
                }
            }

            internal void OnRadioChecked(object sender, RoutedEventArgs e) { OnChanged.Invoke(); }
            internal void OnRadioUnchecked(object sender, RoutedEventArgs e) { OnChanged.Invoke(); }
            internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e) { OnChanged.Invoke(); }
            /// <summary>
            /// Sets IsAccepted before closing so the caller can read it after the dialog returns;
            /// CancelAndClose leaves it false.
            /// </summary>
            internal void AcceptAndClose(object sender, RoutedEventArgs e) { IsAccepted = true; Host.OwnerWindow.Close(); }
            internal void CancelAndClose(object sender, RoutedEventArgs e) { Host.OwnerWindow.Close(); }
        }
        
        /// <summary>
        /// Case-insensitive name test for schedule configs, in which a null config never matches.
        /// The other ScheduleName* classes below hold the same test over their own captured
        /// TargetName.
        /// </summary>
        private sealed class ScheduleNameMatcher2
        {
            public string TargetName;
            internal bool MatchesName(ScheduleConfig config)
            {
                // Uses ordinal ignore-case comparison, so "Doors" and "DOORS" match with no
                // culture rules. A null TargetName matches only a config whose Name is also null.
                return config != null && string.Equals(config.Name, TargetName, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        private sealed class ScheduleNameChecker
        {
            public string TargetName;
            internal bool MatchesName(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, TargetName, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        private sealed class ScheduleNameFinder
        {
            public string TargetName;
            internal bool MatchesName(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, TargetName, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        /// <summary>
        /// State for a multi-select name picker. SelectedNames is replaced only when at least one
        /// name is picked.
        /// </summary>
        private sealed class PickerDialogState
        {
            public ListBox SelectionList;
            public List<string> SelectedNames;
            public SchedulePlusWindow.DialogHost Host;
            public Action OnAccept;
            internal void CollectSelectedNames()
            {
                // Cast<string> assumes the list items are strings; any other item type throws
                // InvalidCastException when the list is built.
                List<string> names = SelectionList.SelectedItems.Cast<string>().ToList();
                // An empty selection leaves SelectedNames as it was, possibly null, and the window
                // still closes.
                if (names.Count > 0)
                    SelectedNames = names;
                Host.OwnerWindow.Close();
            }

            internal void OnOkClick(object sender, RoutedEventArgs e) { OnAccept.Invoke(); }
            internal void OnCancelClick(object sender, RoutedEventArgs e) { Host.OwnerWindow.Close(); }
            /// <summary>
            /// This handler invokes OnAccept, just as OnOkClick does.
            /// </summary>
            internal void OnTitleBarClick(object sender, MouseButtonEventArgs e) { OnAccept.Invoke(); }
        }
        
        /// <summary>
        /// Accumulates column names in first-seen order. It skips null or empty names, names not in
        /// ColumnTable, and names already collected, so a column reported twice is stored once.
        /// </summary>
        private sealed class ColumnCollector
        {
            public DataTable ColumnTable;
            public List<string> CollectedNames;
            internal void AddColumnName(string name)
            {
                if (!string.IsNullOrEmpty(name) && ColumnTable.Columns.Contains(name) && !CollectedNames.Contains(name))
                    CollectedNames.Add(name);
            }
        }
        
        /// <summary>
        /// Brings a window to the front through native calls, restoring it first if it is
        /// minimized.
        /// </summary>
        private sealed class WindowActivator
        {
            public IntPtr WindowHandle;
            internal void ApplyWindowStyle()
            {
                // Any failure in the native calls is swallowed, so activation is best effort and
                // never throws to the caller.
                try
                {
                    // 9 is the Win32 SW_RESTORE show command, which restores a minimized window to
                    // its previous size and position.
                    if (SchedulePlusWindow.IsIconic(WindowHandle)) SchedulePlusWindow.ShowWindow(WindowHandle, 9);
                    SchedulePlusWindow.SetForegroundWindow(WindowHandle);
                }
                catch { }
            }
        }
        
        /// <summary>
        /// Uses exact, case-sensitive equality on Category.Name, unlike the case-insensitive
        /// CategoryItem lookups below. A null category throws.
        /// </summary>
        private sealed class CategoryMatcher
        {
            public string CategoryName;
            internal bool MatchesCategoryName(Category category)
            {
                return category.Name == CategoryName;
            }
        }
        
        /// <summary>
        /// Keeps a name only if it lacks the resource prefix, differs from two specific resource
        /// names, and exists as a column in AvailableColumns.
        /// </summary>
        private sealed class ColumnNameFilter
        {
            public DataTable AvailableColumns;
            internal bool IsVisibleColumn(string name)
            {
                return !name.StartsWith(Strings.BT()) && name != Strings.aNr() && name != Strings.Bhq() && AvailableColumns.Columns.Contains(name);
            }
        }
        
        private sealed class NameCollector
        {
            public HashSet<string> NormalizedNames;
            /// <summary>
            /// Strips the Revit file extension first and drops names left empty. The HashSet
            /// silently ignores repeats.
            /// </summary>
            internal void AddNormalizedName(string name)
            {
                name = SchedulePlusWindow.StripRevitExtension(name);
                if (name.Length > 0)
                    NormalizedNames.Add(name);
            }
        }
        
        /// <summary>
        /// Lookups used while building parameter lists, all sharing the captured sets: a
        /// prefix-and-exclusion name filter, a map-backed item factory, and a reserved-name filter.
        /// </summary>
        private sealed class ParameterContext
        {
            public HashSet<string> ExcludedNames;
            public Dictionary<string, ParameterItem> ParameterMap;
            public HashSet<string> ReservedNames;
            internal bool IsNotExcluded(string name)
            {
                return !name.StartsWith(Strings.BT()) && !ExcludedNames.Contains(name);
            }

            /// <summary>
            /// Returns the mapped ParameterItem when one exists, otherwise a new item carrying only
            /// the name. The fallback item is not added to ParameterMap, so each miss creates a
            /// fresh object.
            /// </summary>
            internal ParameterItem GetParameterItem(string name)
            {
                ParameterItem item;
                return ParameterMap.TryGetValue(name, out item) ? item : new ParameterItem { Name = name };
            }

            internal bool IsNotReserved(ParameterItem item)
            {
                // Drops null items, then rejects any whose Name is in ReservedNames.
                return item != null && !ReservedNames.Contains(item.Name);
            }
        }
        
        private sealed class ScheduleNameTester
        {
            public string TargetName;
            internal bool MatchesName(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, TargetName, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        /// <summary>
        /// Both methods compare a config's name case-insensitively with TargetSchedule.Name.
        /// TargetSchedule must be set, or reading its Name throws.
        /// </summary>
        private sealed class ConfigImportState
        {
            public ScheduleConfig TargetSchedule;
            internal bool IsSameSchedule(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, TargetSchedule.Name, StringComparison.OrdinalIgnoreCase);
            }

            internal bool IsSameScheduleByName(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, TargetSchedule.Name, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        /// <summary>
        /// Loads Revit schedules into the window. IsNativeMode picks both the eligibility test and
        /// the loader: LoadScheduleData with the material takeoff test when true, LoadSchedules
        /// with the regular exportable test when false.
        /// </summary>
        private sealed class ScheduleCopier
        {
            public bool IsNativeMode;
            public SchedulePlusWindow Owner;
            internal bool ShouldCopy(ViewSchedule schedule)
            {
                if (!IsNativeMode) return SchedulePlusWindow.IsExportableSchedule(schedule);
                return SchedulePlusWindow.IsExportableMaterialTakeoff(schedule);
            }

            internal void CopySchedules(List<ViewSchedule> schedules, string name, bool isBatch, bool separate)
            {
                if (schedules == null || schedules.Count == 0) return;
                // Asks before replacing existing work, checking hasExistingMtoData in native mode
                // and IsDirty otherwise. Any answer but Yes aborts before anything loads.
                if ((IsNativeMode ? Owner.hasExistingMtoData : Owner.IsDirty) && Msg.Show(Owner,
                        Lang.T(Strings.BiD(),
                            Strings.Bid()),
                        Lang.T(Strings.ym(), Strings.BiE()),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                // A null ActiveUIDocument makes document null and ends the method here;
                // uiApplication itself is not null-checked.
                Document document = Owner.uiApplication.ActiveUIDocument?.Document;
                if (document == null) return;

                // In the non-batch path, currentProfileName is cleared and each schedule is loaded
                // on its own, in list order, with no name-clash check.
                if (!isBatch)
                {
                    Owner.currentProfileName = null;
                    foreach (ViewSchedule sched in schedules)
                    {
                        List<ViewSchedule> single = new List<ViewSchedule> { sched };
                        if (IsNativeMode) Owner.LoadScheduleData(document, single);
                        else Owner.LoadSchedules(document, single, false, null, false);
                    }
                    return;
                }

                // Resolve each destination name up front and, if any already exists,
                // ask once for the whole batch.
                var resolved = new List<KeyValuePair<ViewSchedule, string>>();
                // Pairs every schedule with its view name before anything loads, so the clash
                // check sees the full batch.
                foreach (ViewSchedule sched in schedules) resolved.Add(new KeyValuePair<ViewSchedule, string>(sched, SchedulePlusWindow.GetViewName(sched)));
                // Only names that already exist are collected. A batch of all-new names skips the
                // prompt and keeps the Overwrite default.
                List<string> existing = resolved.Select(p => p.Value).Where(Owner.ScheduleNameExists).ToList();
                CreateNativeScheduleHandler.NameClash clash = CreateNativeScheduleHandler.NameClash.Overwrite;
                if (existing.Count > 0)
                {
                    CreateNativeScheduleHandler.NameClash? pick = Owner.PromptNameClash(existing, true);
                    // A null answer from PromptNameClash aborts the batch before any schedule
                    // loads.
                    if (!pick.HasValue) return;            // user cancelled the whole batch
                    clash = pick.Value;
                }

                int made = 0, skipped = 0;
                foreach (KeyValuePair<ViewSchedule, string> item in resolved)
                {
                    // When HasSkipClash reports that this name should be left alone under the
                    // chosen rule, the schedule is counted as skipped and not loaded.
                    if (Owner.HasSkipClash(item.Value, clash)) { skipped++; continue; }   // Keep All: untouched existing
                    // Set before each load, so afterwards currentProfileName holds the last loaded
                    // destination name.
                    Owner.currentProfileName = item.Value;
                    List<ViewSchedule> single = new List<ViewSchedule> { item.Key };
                    if (IsNativeMode) Owner.LoadScheduleData(document, single);
                    else Owner.LoadSchedules(document, single, false, null, false);
                    made++;
                }
                // Reports both counts. For example, 4 made and 0 skipped puts Strings.p() where
                // the skipped clause would go, while 3 made and 1 skipped inserts the clause
                // carrying 1.
                Owner.SetMessage(QUANOVIO.Shared.Lang.T(
                    Strings.cEl() + made + Strings.cEM() + (skipped <= 0 ? Strings.p() : Strings.BlS() + skipped + Strings.Bls()) + Strings.aiV(),
                    Strings.Bnd() + made + Strings.cEm() + (skipped <= 0 ? Strings.p() : Strings.HG() + skipped + Strings.BlT()) + Strings.aiV()));
            }
        }
        
        private sealed class ScheduleNameVerifier
        {
            public string TargetName;
            internal bool IsNamedSchedule(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, TargetName, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        /// <summary>
        /// Resolves a schedule field's header text against the captured document.
        /// </summary>
        private sealed class DocumentContext
        {
            public Document RevitDocument;
            internal string GetFieldName(ScheduleField field)
            {
                return SchedulePlusWindow.ResolveFieldHeader(RevitDocument, field);
            }
        }
        
        private sealed class CategoryLookup
        {
            public string CategoryName;
            internal bool MatchesCategoryItem(CategoryItem item)
            {
                // Ordinal ignore-case match on CategoryItem.Name; a null item throws.
                return string.Equals(item.Name, CategoryName, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        private sealed class ParameterLookup3
        {
            public string ParameterName;
            internal bool MatchesParameterItem(ParameterItem item)
            {
                return string.Equals(item.Name, ParameterName, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        private sealed class MaterialLookup
        {
            public string ExpectedText;
            internal bool MatchesText(string text)
            {
                // Ordinal ignore-case string equality; a null text matches only a null
                // ExpectedText.
                return string.Equals(text, ExpectedText, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        private sealed class NameMatcher2
        {
            public string ViewName;
            internal bool MatchesViewName(ViewSchedule schedule)
            {
                // Matches a schedule by its resolved view name, ignoring case.
                return string.Equals(SchedulePlusWindow.GetViewName(schedule), ViewName, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        /// <summary>
        /// State for the copy dialog: the schedule list, combine and replace checkboxes, status
        /// text, and the delegates run on change, cancel and copy.
        /// </summary>
        private sealed class CopyOptionsDialog
        {
            public ListBox ScheduleList;
            public CheckBox CombineCheckBox;
            public CheckBox ReplaceCheckBox;
            public TextBlock StatusText;
            public Action OnOptionChanged;
            public SchedulePlusWindow Owner;
            public SchedulePlusWindow.DialogHost Host;
            public Action<List<ViewSchedule>, string, bool, bool> CopyAction;
            public Action OnCancel;
            public Func<string, bool> NameFilter;
            internal void UpdateDialogState()
            {
                List<ViewSchedule> selected = ScheduleList.SelectedItems.Cast<ViewSchedule>().ToList();
                bool combine = CombineCheckBox.IsChecked == true;
                // Replace is offered only when combining more than one schedule, and unchecking
                // combine also clears it.
                ReplaceCheckBox.IsEnabled = combine && selected.Count > 1;
                if (!combine) ReplaceCheckBox.IsChecked = false;
                StatusText.Text = combine ? QUANOVIO.Shared.Lang.T(Strings.cEN(), Strings.cEn()) : QUANOVIO.Shared.Lang.T(Strings.cdf(), Strings.cdG());
            }

            internal void OnListSelectionChanged(object sender, SelectionChangedEventArgs e) { OnOptionChanged.Invoke(); }
            internal void OnOptionChecked(object sender, RoutedEventArgs e) { OnOptionChanged.Invoke(); }
            internal void OnOptionUnchecked(object sender, RoutedEventArgs e) { OnOptionChanged.Invoke(); }

            /// <summary>
            /// Does nothing without a selection. When combining, it prompts once for clashes and
            /// stores the answer on reservationPlan; it then closes the dialog and runs CopyAction
            /// with a null name.
            /// </summary>
            internal void ConfirmSelection()
            {
                List<ViewSchedule> selected = ScheduleList.SelectedItems.Cast<ViewSchedule>().ToList();
                if (selected.Count == 0) return;
                bool combine = CombineCheckBox.IsChecked == true;
                bool replace = combine && ReplaceCheckBox.IsChecked == true;
                if (combine)
                {
                    // Pre-resolve the destination name of every selected schedule; one
                    // prompt covers the whole batch.
                    List<string> existing = selected.Select(vs => SchedulePlusWindow.GetViewName(vs)).Where(new Func<string, bool>(this.HasMatchingName)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    CreateNativeScheduleHandler.NameClash? clash = Owner.PromptNameClash(existing, true);
                    // A cancelled prompt returns with the dialog still open and nothing copied.
                    if (!clash.HasValue) return;
                    Owner.reservationPlan.SaveNameClash = clash.Value;
                } else
                {
                    // Separate copies always use Overwrite, without prompting.
                    Owner.reservationPlan.SaveNameClash = CreateNativeScheduleHandler.NameClash.Overwrite;
                }

                // The dialog closes before CopyAction runs, so the copy work happens after the
                // window is gone.
                Host.OwnerWindow.Close();
                CopyAction(selected, null, combine, replace);
            }

            internal bool HasMatchingName(string name)
            {
                // Blank or whitespace names never count as existing. Otherwise the name exists
                // when any config in scheduleConfigs matches it ignoring case.
                var resolver = new ScheduleNameResolver { TargetName = name };
                return !string.IsNullOrWhiteSpace(resolver.TargetName) &&
                       Owner.scheduleConfigs.Any(resolver.MatchesScheduleName);
            }

            internal void OnSecondaryClick(object sender, RoutedEventArgs e) { OnCancel.Invoke(); }
            internal void OnCancelClick(object sender, RoutedEventArgs e) { Host.OwnerWindow.Close(); }
            internal void OnHeaderClick(object sender, MouseButtonEventArgs e) { OnCancel.Invoke(); }
            
            internal void OnWindowClosed(object sender, EventArgs e)
            {
                // Clears the owner's reference when this dialog closes.
                Owner.dialogWindow = null;
            }
        }
        
        private sealed class ScheduleNameResolver
        {
            public string TargetName;
            internal bool MatchesScheduleName(ScheduleConfig config)
            {
                return config != null && string.Equals(config.Name, TargetName, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        private sealed class DialogBuilder
        {
            public SchedulePlusWindow.DialogHost Host;
            /// <summary>
            /// DragMove outside a left-button press throws, and the exception is swallowed.
            /// </summary>
            internal void DragDialog(object sender, MouseButtonEventArgs e) { try { Host.OwnerWindow.DragMove(); } catch { } }
            internal void CloseOnEnter(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Host.OwnerWindow.Close(); }
        }
        
        /// <summary>
        /// Membership tests against the Names and ElementIds collections of the captured
        /// PreloadEntry.
        /// </summary>
        private sealed class ProfileMatcher
        {
            public SchedulePlusWindow.PreloadEntry Filter;
            internal bool ContainsName(string name)
            {
                return Filter.Names.Contains(name);
            }

            internal bool ContainsId(long id)
            {
                return Filter.ElementIds.Contains(id);
            }
        }
        
        private sealed class PhaseSplitAction
        {
            public SchedulePlusWindow Owner;
            public Document Document;
            public List<ViewSchedule> Schedules;
            internal void RunPhaseCopy()
            {
                // The flag is set before LoadSchedules runs, within the same call.
                Owner.discardNextPreload = true;
                Owner.LoadSchedules(Document, Schedules, true, null, false);
            }

            internal bool IsDifferentPhase(ViewSchedule schedule)
            {
                // Compares each schedule's phase id with that of the first schedule, so Schedules
                // must be non-empty or Schedules[0] throws. The first schedule compared with
                // itself gives false.
                return PhaseGate.GetPhaseId(schedule) != PhaseGate.GetPhaseId(Schedules[0]);
            }
        }
        
        private sealed class ParameterLookup2
        {
            public Dictionary<string, ParameterItem> ParameterMap;
            public HashSet<string> ExcludedNames;
            internal ParameterItem GetParameter(string name)
            {
                ParameterItem item;
                return ParameterMap.TryGetValue(name, out item) ? item : new ParameterItem { Name = name };
            }

            internal bool IsParameterAllowed(ParameterItem item)
            {
                // Unlike ParameterContext, this applies no prefix check and does not guard against
                // a null item.
                return !ExcludedNames.Contains(item.Name);
            }
        }
        
        private sealed class CategoryNameComparer
        {
            public string CategoryName;
            internal bool IsCategoryNamed(CategoryItem item)
            {
                return string.Equals(item.Name, CategoryName, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        private sealed class ScheduleNameSetFilter
        {
            public HashSet<string> ScheduleNames;
            internal bool HasNameInSet(ScheduleConfig config)
            {
                // Exact set membership on the name; a null config or null Name gives false.
                return config != null && config.Name != null && ScheduleNames.Contains(config.Name);
            }
        }
        
        private sealed partial class MtoTabFilter
        {
            public SchedulePlusWindow Owner;
            public bool IsMaterialTakeoff;
            public Func<ScheduleConfig, bool> Predicate;
            internal bool MatchesMtoTab(ScheduleConfig config)
            {
                // Keeps configs whose IsMtoTab flag equals IsMaterialTakeoff; a null config gives
                // false.
                return config != null && config.IsMtoTab == IsMaterialTakeoff;
            }
        }
    }
}
