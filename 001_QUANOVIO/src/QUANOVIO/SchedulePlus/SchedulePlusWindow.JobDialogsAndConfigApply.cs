/*
 * Fills in the window's job dialogs and replays a saved schedule configuration onto the window.
 * The source-selection dialog turns the picked profiles into schedule jobs and passes them to a
 * callback. GetJobNames works out the schedule names a job will produce, and PromptNameClash asks
 * the user how to handle names that already exist. PickScheduleConfigs lets the user choose saved
 * configurations. ApplyScheduleConfig pushes one configuration through tab, scope, category,
 * parameter, link and filter state, then starts at most one run path. These methods share window
 * fields such as exportWindow, copyLinkResult, parameterItems, selectedParameters and filterRows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.CopyParameter.Services;
using QUANOVIO.Shared;
using Strings = Resources.Strings;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow
    {
        /// <summary>
        /// Gets the export column names. When materialParams has entries, their names are returned
        /// as they are, with no default columns. Otherwise only the selected MTO parameter names
        /// are used, placed after the fixed default columns.
        /// </summary>
        private List<string> GetExportParameterNames()
        {
            if (materialParams != null && materialParams.Count > 0)
                return materialParams.Select(p => p.Name).ToList();
            return MergeWithDefaultColumns(mtoParameterItems.Where(p => p.IsSelected).Select(p => p.Name).ToList());
        }

        /// <summary>
        /// Puts the four fixed resource column names first, then appends each incoming name that is
        /// non-empty and not already present, keeping first-seen order. For example, [A, "", A, B]
        /// gives the four defaults followed by A and B. A null list gives only the four defaults.
        /// </summary>
        private static List<string> MergeWithDefaultColumns(List<string> names)
        {
            var result = new List<string>
            {
                Strings.axp(), Strings.axQ(), Strings.axq(), Strings.axR()
            };
            foreach (var name in names ?? new List<string>())
            {
                if (string.IsNullOrEmpty(name)) continue;
                // List.Contains uses ordinal, case-sensitive string equality, so "Mark" and "mark"
                // both stay in the list.
                if (result.Contains(name)) continue;
                result.Add(name);
            }
            return result;
        }

        // Per-category mode only kicks in when the job actually lands in more than one schedule
        // (PerCategory true AND 2+ categories).
        private static List<string> GetJobNames(CreateNativeScheduleHandler.ScheduleJob job)
        {
            // A blank or whitespace-only job name falls back to a resource default name; any other
            // name is trimmed and used as the prefix of every generated name.
            string prefix = string.IsNullOrWhiteSpace(job.Name) ? Strings.BaX() : job.Name.Trim();
            // A null category list is treated as empty, which gives a single name.
            var categories = job.CategoryNames ?? new List<string>();
            if (categories.Count <= 1 || !job.PerCategory) return new List<string> { prefix };
            // For example, a job named "Doors" with PerCategory set and categories [A, B] yields
            // two names: "Doors", the Strings.Tf() separator, then "A", and the same again for
            // "B".
            return categories.Select(category => prefix + Strings.Tf() + category).ToList();
        }

        /// <summary>
        /// Shows a modal dialog listing the clashing names and returns the user's choice:
        /// Overwrite, Rename or Skip, or null on Cancel. readOnly only changes the title and the
        /// explanation text, and all four buttons are still shown.
        /// </summary>
        private CreateNativeScheduleHandler.NameClash? PromptNameClash(List<string> names, bool readOnly = false)
        {
            // Starts as null, so closing the window from its title bar without pressing a button
            // returns the same result as Cancel.
            CreateNativeScheduleHandler.NameClash? result = null;
            var dialog = CreateThemedWindow(readOnly ? Lang.T(Strings.BPl(), Strings.BPM())
                                              : Lang.T(Strings.BPk(), Strings.BPL()), 520, Strings.awH());
            // At most the first eight names are shown, each wrapped on both sides by Strings.Tc()
            // and joined by the Strings.aC() separator.
            string sample = string.Join(Strings.aC(), names.Take(8).Select(n => Strings.Tc() + n + Strings.Tc()));
            // The tail counts the names left out. With 11 names it reports 3. With 8 or fewer it
            // uses Strings.p() instead.
            string more = names.Count > 8 ? Lang.T(Strings.BPm() + (names.Count - 8) + Strings.Tb(), Strings.BPN() + (names.Count - 8) + Strings.dy()) : Strings.p();
            dialog.Panel.Children.Add(new TextBlock
            {
                Text = sample + more,
                Foreground = dialog.HighlightBrush,
                FontSize = 12.5,
                LineHeight = 19,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            dialog.Panel.Children.Add(new TextBlock
            {
                Text = readOnly ? Lang.T(Strings.BPo(), Strings.BPP())
                                : Lang.T(Strings.BPn(), Strings.BPO()),
                Foreground = dialog.NormalBrush,
                FontSize = 12,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Button overwriteButton = CreateDialogButton(dialog, Lang.T(Strings.aiH(), Strings.aih()), false);
            Button renameButton = CreateDialogButton(dialog, Lang.T(Strings.aiK(), Strings.aik()), false);
            Button cancelButton = CreateDialogButton(dialog, Lang.T(Strings.BR(), Strings.Br()), false);
            overwriteButton.Width = 100; renameButton.Width = 100; cancelButton.Width = 80;
            overwriteButton.IsDefault = false; // Overwrite is destructive — never auto-trigger on Enter
            // Each handler stores its choice in the captured result before closing. The window is
            // shown modally below, so the return statement reads whichever value the last click
            // set.
            overwriteButton.Click += (s, e) => { result = CreateNativeScheduleHandler.NameClash.Overwrite; dialog.OwnerWindow.Close(); };
            renameButton.Click += (s, e) => { result = CreateNativeScheduleHandler.NameClash.Rename; dialog.OwnerWindow.Close(); };
            cancelButton.Click += (s, e) => { result = null; dialog.OwnerWindow.Close(); };

            Button totalsButton = CreateDialogButton(dialog, Lang.T(Strings.BPp(), Strings.aeg()), true);
            totalsButton.Width = 110;
            // Pressing Enter picks Skip, which is why it sits first in the row.
            totalsButton.IsDefault = true;
            totalsButton.Click += (s, e) => { result = CreateNativeScheduleHandler.NameClash.Skip; dialog.OwnerWindow.Close(); };

            buttonRow.Children.Add(totalsButton);
            buttonRow.Children.Add(overwriteButton);
            buttonRow.Children.Add(renameButton);
            buttonRow.Children.Add(cancelButton);
            dialog.Panel.Children.Add(buttonRow);

            // Blocks until a button or the window frame closes the dialog.
            dialog.OwnerWindow.ShowDialog();
            return result;
        }

        /// <summary>
        /// Opens a non-modal dialog that builds one ScheduleJob per chosen profile and passes the
        /// list to onConfirmed. Only one instance exists at a time, tracked through exportWindow.
        /// If it is already open, it is activated and this call returns, and the new arguments and
        /// callback are ignored. If Activate throws, a new dialog is built.
        /// </summary>
        private void ShowSourceSelectionDialog(List<GroupBucket> profiles, List<string> preselected, bool perCategoryOnly, Action<List<CreateNativeScheduleHandler.ScheduleJob>> onConfirmed)
        {
            if (exportWindow != null)
            {
                try { exportWindow.Activate(); return; } catch { }
            }
            var dialog = CreateThemedWindow(Lang.T(Strings.BPQ(), Strings.BPq()), 520, Strings.aao());
            dialog.Panel.Children.Add(new TextBlock
            {
                Text = perCategoryOnly
                    ? Lang.T(Strings.BPS(), Strings.BPs())
                    : Lang.T(Strings.BPR(), Strings.BPr()),
                Foreground = dialog.NormalBrush,
                FontSize = 12.5,
                LineHeight = 19,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            // The list shows labels, and getSelectedProfiles maps them back by label, so duplicate
            // labels all resolve to the first profile carrying that label.
            ListBox profileList = new ListBox
            {
                Height = 170,
                SelectionMode = SelectionMode.Extended,
                ItemsSource = profiles.Select(p => p.Label).ToList(),
                SelectedIndex = 0,
                Background = dialog.ErrorBrush,
                Foreground = dialog.HighlightBrush,
                BorderBrush = dialog.WarningBrush,
                BorderThickness = new Thickness(1),
                FontSize = 12.5
            };

            // Preselection matches on Header rather than Label. Row i lines up with profiles[i]
            // because ItemsSource was built from profiles in the same order.
            if (preselected != null && preselected.Count > 0)
            {
                profileList.UnselectAll();
                for (int i = 0; i < profiles.Count; i++)
                {
                    if (preselected.Any(name => name == profiles[i].Header))
                    {
                        profileList.SelectedItems.Add(profileList.Items[i]);
                    }
                }
            }

            // Falls back to the first row when no preselected header matched.
            if (profileList.SelectedItems.Count == 0) profileList.SelectedIndex = 0;

            // In per-category mode every profile is selected and the list stops taking clicks or
            // focus, so it only displays what will be used. The height grows 26 per row plus 12.
            // For example, 3 profiles give 90, and from 9 profiles on (26*9+12 = 246) it is capped
            // at 230.
            if (perCategoryOnly)
            {
                profileList.SelectAll();
                profileList.IsHitTestVisible = false;
                profileList.Focusable = false;
                profileList.Height = Math.Min(230, 26 * Math.Max(profiles.Count, 1) + 12);
            }
            dialog.Panel.Children.Add(profileList);

            dialog.Panel.Children.Add(new TextBlock
            {
                Text = Lang.T(Strings.BPT(), Strings.BPt()),
                Margin = new Thickness(2, 12, 0, 3),
                FontSize = 11.5,
                Foreground = dialog.NormalBrush
            });
            TextBox nameBox = new TextBox
            {
                Height = 28,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                Background = dialog.ErrorBrush,
                Foreground = dialog.HighlightBrush,
                BorderBrush = dialog.WarningBrush,
                FontSize = 12.5
            };
            dialog.Panel.Children.Add(nameBox);

            CheckBox perCategoryCheck = new CheckBox
            {
                Content = Lang.T(Strings.BPU(), Strings.BPu()),
                Margin = new Thickness(2, 14, 0, 0),
                FontSize = 12.5,
                Foreground = dialog.HighlightBrush,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            TextBlock statusText = new TextBlock
            {
                Text = Lang.T(Strings.BPV(), Strings.BPv()),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(22, 4, 0, 0),
                Foreground = dialog.NormalBrush
            };
            dialog.Panel.Children.Add(perCategoryCheck);
            dialog.Panel.Children.Add(statusText);

            // Ticks the linked-files box by default when at least one row is checked, and the hint
            // line below shows that count.
            int checkedRows = CountCheckedRows();
            CheckBox linkedFilesCheck = new CheckBox
            {
                Content = Lang.T(Strings.BPW(), Strings.BPw()),
                Margin = new Thickness(2, 12, 0, 0),
                FontSize = 12.5,
                Foreground = dialog.HighlightBrush,
                Cursor = System.Windows.Input.Cursors.Hand,
                IsChecked = checkedRows > 0
            };
            dialog.Panel.Children.Add(linkedFilesCheck);
            dialog.Panel.Children.Add(new TextBlock
            {
                Text = checkedRows > 0
                    ? Lang.T(Strings.Bor() + checkedRows.ToString(Strings.zJ()) + Strings.BPY(),
                             Strings.Bos() + checkedRows.ToString(Strings.zJ()) + Strings.BPy())
                    : Lang.T(Strings.BPX(), Strings.BPx()),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(22, 4, 0, 0),
                Foreground = dialog.NormalBrush
            });

            // Selected label strings are mapped back to their profiles, and any label without a
            // match is dropped.
            Func<List<GroupBucket>> getSelectedProfiles = () => profileList.SelectedItems.Cast<string>()
                .Select(label => profiles.FirstOrDefault(p => p.Label == label))
                .Where(p => p != null)
                .ToList();
            // The per-category box is enabled only while some profile is selected. It is called
            // once right away to set the starting state.
            Action refreshStatus = () =>
            {
                perCategoryCheck.IsEnabled = profileList.SelectedItems.Count > 0;
            };
            profileList.SelectionChanged += (s, e) => refreshStatus();
            refreshStatus();

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            Button applyButton = CreateDialogButton(dialog, Lang.T(Strings.BPZ(), Strings.BPz()), true);
            Button closeButton = CreateDialogButton(dialog, Lang.T(Strings.BR(), Strings.Br()), false);
            buttonRow.Children.Add(applyButton);
            buttonRow.Children.Add(closeButton);
            dialog.Panel.Children.Add(buttonRow);

            applyButton.Click += (s, e) =>
            {
                // Per-category mode ignores the list and takes every profile. Otherwise the
                // selection is used, and an empty selection falls back to the first profile when
                // one exists.
                var picked = perCategoryOnly ? new List<GroupBucket>(profiles) : getSelectedProfiles();
                if (picked.Count == 0 && profiles.Count > 0) picked.Add(profiles[0]);

                // The optional suffix goes after each profile header with a space between. For
                // example, header "Doors" with suffix "L1" gives "Doors L1", and an empty suffix
                // keeps "Doors".
                string suffix = (nameBox.Text ?? Strings.p()).Trim();
                bool filterable = perCategoryCheck.IsChecked == true;
                // PerCategory follows the dialog mode, not the checkbox. The checkbox only sets
                // Filterable. Filters always start empty, and FieldNames comes from the profile's
                // ExcludedNames.
                var jobs = picked.Select(profile =>
                {
                    string baseName = string.IsNullOrEmpty(suffix) ? profile.Header : $"{profile.Header} {suffix}";
                    return new CreateNativeScheduleHandler.ScheduleJob
                    {
                        SourceScheduleName = profile.Header,
                        Name = baseName,
                        FieldNames = profile.ExcludedNames,
                        CategoryNames = profile.CategoryNames,
                        PerCategory = perCategoryOnly,
                        Filterable = filterable,
                        Filters = new List<CreateNativeScheduleHandler.FilterSpec>(),
                        RunAcf = linkedFilesCheck.IsChecked == true
                    };
                }).ToList();
                // The callback runs before the dialog closes. The close is wrapped so that a
                // failure there does not escape the click handler after the jobs were handed over.
                onConfirmed(jobs);
                try { dialog.OwnerWindow.Close(); } catch { }
            };
            closeButton.Click += (s, e) => dialog.OwnerWindow.Close();

            // Records the open window so later calls reuse it. The Closed handler clears the field
            // so the next call builds a fresh dialog.
            exportWindow = dialog.OwnerWindow;
            dialog.OwnerWindow.Closed += (s, e) => { exportWindow = null; };
            dialog.OwnerWindow.Show();
        }

        /// <summary>
        /// Shows a modal picker over scheduleConfigs. It returns null when the user cancels or
        /// closes the window. Otherwise it returns the selected configurations, which is an empty
        /// list if Load is pressed with nothing selected.
        /// </summary>
        private List<ScheduleConfig> PickScheduleConfigs()
        {
            var pickerWindow = new Window
            {
                Title = Lang.T(Strings.BpA(), Strings.Bpa()),
                Width = 340,
                Height = 430,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 247, 250))
            };

            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new TextBlock
            {
                Text = Lang.T(Strings.BpB(), Strings.Bpb()),
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 50, 56))
            });

            var listBox = new ListBox
            {
                Height = 300,
                SelectionMode = SelectionMode.Extended,
                ItemsSource = scheduleConfigs,
                DisplayMemberPath = Strings.BQ()
            };
            panel.Children.Add(listBox);

            bool confirmed = false;

            var btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // IsDefault lets Enter act as Load. IsCancel on the other button lets Escape close the
            // window, which leaves confirmed false.
            var loadBtn = new Button { Content = Lang.T(Strings.Wv(), Strings.WW()), Width = 92, Height = 28, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
            var cancelBtn = new Button { Content = Lang.T(Strings.BR(), Strings.Br()), Width = 72, Height = 28, IsCancel = true };
            loadBtn.Click += (s, e) => { confirmed = true; pickerWindow.Close(); };
            cancelBtn.Click += (s, e) => { pickerWindow.Close(); };
            btnRow.Children.Add(loadBtn);
            btnRow.Children.Add(cancelBtn);
            panel.Children.Add(btnRow);

            pickerWindow.Content = panel;
            // Once the window is loaded, its native handle is fetched and passed to the Win32
            // SetForegroundWindow call to bring the picker to the front. Failures are ignored so
            // the picker still opens.
            pickerWindow.Loaded += (s, e) =>
            {
                try
                {
                    var hwnd = new System.Windows.Interop.WindowInteropHelper(pickerWindow).Handle;
                    SetForegroundWindow(hwnd);
                }
                catch { }
            };

            pickerWindow.ShowDialog();
            if (!confirmed) return null;
            return listBox.SelectedItems.Cast<ScheduleConfig>().ToList();
        }

        /// <summary>
        /// Replays a saved configuration in a fixed sequence: tab, scope and link flags, the
        /// category scan, category selection, element scan, parameter rebuild, then parameter
        /// selection, copy-link plan and filter rows. Only after all that does it start at most one
        /// run path, in this order of preference: source schedules, an Excel sheet, the MTO run,
        /// the main run.
        /// </summary>
        private void ApplyScheduleConfig(ScheduleConfig config)
        {
            SelectSourceTab(config);

            // A view scope ticks ModeRadioButton; any other scope ticks ModeAltRadioButton.
            if (config.ScopeIsView) ModeRadioButton.IsChecked = true; else ModeAltRadioButton.IsChecked = true;
            IncludeLinksCheck.IsChecked = config.IncludeLinks;
            ScanDocumentCategories(null, null);

            // — apply category selection —
            AddCategories(config.SelectedCategories);

            // Matching ignores case. Every category missing from the saved lists is deselected, so
            // the saved selection replaces the current one instead of merging with it.
            var catSelSet = new HashSet<string>(config.SelectedCategories, StringComparer.OrdinalIgnoreCase);
            var mtSelSet = new HashSet<string>(config.SelectedMtoCategories, StringComparer.OrdinalIgnoreCase);
            foreach (var c in categoryItems) c.IsSelected = catSelSet.Contains(c.Name);
            foreach (var c in mtoCategoryItems) c.IsSelected = mtSelSet.Contains(c.Name);
            RefreshCategoryList();
            RefreshFilteredCategories();
            UpdateCounts();
            UpdateCategoryCount();
            ScanElements();
            RebuildParameters();

            // — apply parameter selection —
            var mtoParamSelSet = new HashSet<string>(config.SelectedMtoParameters, StringComparer.OrdinalIgnoreCase);

            // parameterItems is rebuilt entirely from the saved names, all selected. Formats on
            // the earlier items are not carried over, and only the saved FieldFormats are applied
            // below.
            parameterItems = config.SelectedParameters.Select(n => new ParameterItem { Name = n, IsSelected = true }).ToList();

            // Merge any persisted per-column formats back onto each rehydrated parameter.
            if (config.FieldFormats != null && config.FieldFormats.Count > 0)
            {
                // The map ignores case. Null entries and blank field names are skipped, and when
                // two saved formats share a field name, the later one wins.
                var ffMap = new Dictionary<string, FieldFormatConfig>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in config.FieldFormats)
                {
                    if (f != null && !string.IsNullOrEmpty(f.Field)) ffMap[f.Field] = f;
                }
                foreach (var p in parameterItems)
                {
                    if (p != null && p.Name != null && ffMap.TryGetValue(p.Name, out var cfg))
                        p.Format = cfg.ToFormat();
                }
            }

            // Runs after the saved formats are merged, so the built formats include them.
            fieldFormats = BuildSelectedFormats();
            // Removes from selectedParameters every entry whose name, compared ignoring case,
            // appears among the restored parameterItems.
            var excludedNames = new HashSet<string>(parameterItems.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            selectedParameters = selectedParameters.Where(p => !excludedNames.Contains(p.Name)).ToList();

            // MTO parameter selection is replaced in the same way as the categories.
            foreach (var p in mtoParameterItems) p.IsSelected = mtoParamSelSet.Contains(p.Name);
            RefreshAvailableParameters();
            RefreshSelectedParameters();
            ApplyParameterFilter();
            UpdateSelectedCount();
            UpdateParameterCount();

            // — restore copy-from-Link share plan —
            if (!string.IsNullOrEmpty(config.CopyLink))
            {
                // A saved link is adopted only when decoding gives at least one plan. The combo
                // box gets the extra entry only while it has fewer than six items, so repeated
                // applies do not keep adding it.
                var linkResult = DecodeLinkResult(config.CopyLink);
                if (linkResult != null && linkResult.Plans.Count > 0)
                {
                    copyLinkResult = linkResult;
                    if (CopyComboBox.Items.Count < 6)
                        CopyComboBox.Items.Add(new ComboBoxItem { Content = Strings.gk() });
                }
            }
            else if (copyLinkResult != null && !parameterItems.Any(a => a.Name == copyLinkResult.Plans.FirstOrDefault()?.Name))
            {
                // When the configuration has no link, a link result already held is kept only if
                // its first plan's name exactly matches a restored parameter name. Otherwise it is
                // cleared.
                copyLinkResult = null;
            }

            if (copyLinkResult != null)
            {
                // Every plan's parameter is recorded as a user parameter, whether the link came
                // from this configuration or was kept from before.
                foreach (var plan in copyLinkResult.Plans) RecordParameterKind(plan.Name, ParamKind.User);
            }

            // — restore filter rows —
            if (config.Filters != null && filterRows != null)
            {
                // Only as many rows as both lists have are filled. For example, 3 saved filters
                // and 2 rows fill 2 rows, the third filter is ignored, and any extra rows keep
                // their values.
                int count = Math.Min(config.Filters.Count, filterRows.Count);
                for (int i = 0; i < count; i++)
                {
                    filterRows[i].SelectedField = config.Filters[i].Field;
                    // The saved condition is turned into its localized operator text before it is
                    // assigned.
                    filterRows[i].SelectedCondition = global::App.Failures.FilterOperators.GetLocalizedOperator(config.Filters[i].Condition);
                    filterRows[i].Value = config.Filters[i].Value;
                }
                // Resetting ItemsSource to null before giving it the same list again makes the
                // control rebind and show the changed row values.
                FilterItems.ItemsSource = null;
                FilterItems.ItemsSource = filterRows;
            }

            // The first source that succeeds ends the method. Schedule binding is tried only when
            // source schedules are listed, and Excel only when a sheet name is set. If neither
            // succeeds, the MTO or main run handler is called with null sender and arguments.
            if (config.SourceSchedules != null && config.SourceSchedules.Count > 0 && BindSourceSchedules(config))
            {
                return;
            }

            if (!string.IsNullOrEmpty(config.SourceExcelSheet) && TryLoadExcelSource(config))
            {
                return;
            }

            if (IsMtoOnly(config))
            {
                OnMtoRunClicked(null, null);
                return;
            }

            OnRunClick(null, null);
        }

        /// <summary>
        /// Configurations that pass IsMtoOnly switch to the second tab, and all others switch to
        /// the first. Exceptions from the switch are ignored.
        /// </summary>
        private void SelectSourceTab(ScheduleConfig config)
        {
            if (tabControl == null || config == null) return;
            try
            {
                tabControl.SelectedIndex = IsMtoOnly(config) ? 1 : 0;
            }
            catch { }
        }

        private void SetTabsEnabled(bool enabled)
        {
            if (FirstTab != null) FirstTab.IsEnabled = !enabled;
            if (ResultTabItemTwo != null) ResultTabItemTwo.IsEnabled = enabled;
        }

        /// <summary>
        /// Turns both tabs on, whatever state SetTabsEnabled left them in.
        /// </summary>
        private void EnableTabs()
        {
            if (FirstTab != null) FirstTab.IsEnabled = true;
            if (ResultTabItemTwo != null) ResultTabItemTwo.IsEnabled = true;
        }

        /// <summary>
        /// SelectionChanged also bubbles up from selectors nested inside the tabs, such as list
        /// boxes and combo boxes, so events not raised by MainTabControl itself are ignored.
        /// Selecting tab 0 or 3 re-enables both inner tabs.
        /// </summary>
        private void OnMainTabSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (e.OriginalSource != MainTabControl) return;
            if (MainTabControl == null) return;
            int index = MainTabControl.SelectedIndex;
            if (index == 0 || index == 3) EnableTabs();
        }

        /// <summary>
        /// Returns false when the path is empty, the file does not exist or any step throws, so
        /// ApplyScheduleConfig falls through to its run paths.
        /// </summary>
        private bool TryLoadExcelSource(ScheduleConfig config)
        {
            try
            {
                if (string.IsNullOrEmpty(config.SourceExcelPath) ||
                    !System.IO.File.Exists(config.SourceExcelPath)) return false;

                // currentSheet and isQuietImport are set only for the duration of ImportExcel. The
                // finally block resets them even when the import throws, so later imports start
                // without them.
                currentSheet = config.SourceExcelSheet;
                isQuietImport = true;
                try
                {
                    ImportExcel(config.SourceExcelPath, true);
                }
                finally
                {
                    isQuietImport = false;
                    currentSheet = null;
                }

                // After the import, the dirty flag, the existing-MTO flag and the selected ids are
                // reset, and the unsaved marker is refreshed to match.
                IsDirty = false;
                hasExistingMtoData = false;
                selectedIds.Clear();

                UpdateUnsavedMarker();

                // Two message variants are built from the configuration name and sheet name with
                // different resource pieces, and both are passed to Lang.T for SetMessage.
                string message = Strings.BpC() + config.Name + Strings.Bpc() + config.SourceExcelSheet + Strings.BpD();
                string localizedMessage = Strings.BpC() + config.Name + Strings.Bpd() + config.SourceExcelSheet + Strings.NI();

                SetMessage(Lang.T(message, localizedMessage));

                return true;
            }
            catch { return false; }
        }
    }
}
