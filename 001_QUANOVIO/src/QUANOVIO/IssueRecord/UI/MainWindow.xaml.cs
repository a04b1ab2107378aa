/*
 * Hosts the list of issue groups on top of a MainViewModel built from App.EventService, and lets
 * the user switch between a compact rail and an expanded groups panel. Creating and renaming
 * groups goes through IssueEditWindow, which reports back through its Confirmed event; the
 * handlers then copy the name, note and colour into view-model properties before running a
 * command. PowerPoint export builds its options dialog in code and keeps the chosen options in
 * static fields for the session. It then asks for a target path and hands the job to the event
 * service, whose callback is marshalled back to the UI thread. Shift/Ctrl selection in the tree is
 * tracked with per-group IsMultiSelected flags and an anchor group, and the result is pushed to
 * the view model through SetMultiSelection.
 */
using Microsoft.Win32;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Services.Handlers;
using QUANOVIO.IssueRecord.UI.ViewModels;
using QUANOVIO.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QUANOVIO.IssueRecord.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and also used as the DataContext, so XAML bindings and
        /// this code-behind share the same instance.
        /// </summary>
        public MainViewModel ViewModel { get; }

        // Параметры PPT-экспорта на время сеанса — сохраняются между открытиями диалога.
        // ppt_Scope: 0 = выделенные группы | 1 = все; ppt_Grouping — значение PptGrouping
        private static int ppt_Scope = 0;
        /// <summary>
        /// Grouping codes follow the radio-button order in the export dialog: 0 by group, 1 by
        /// view, 2 no grouping. The value is cast to PptGrouping when the export is raised. These
        /// fields are static, so they are shared by every MainWindow in the process.
        /// </summary>
        private static int ppt_Grouping = 0;
        private static bool ppt_ShowDate = true;
        private static bool ppt_BlackPhotoBorders = true;
        private static bool ppt_IncludeViews = true;

        public MainWindow()
        {
            // The ViewModel has to exist before applyPanelMode and updateRailMarkers run further
            // down, because both read ViewModel.Groups.
            InitializeComponent();
            ViewModel = new MainViewModel(App.EventService);
            DataContext = ViewModel;
            Activated += onActivated;

            // The hide/show hooks are set only when an event service exists. The Closed handler
            // clears them again so the service no longer points at a closed window.
            if (App.EventService != null)
            {
                App.EventService.PickHide = onPickHide;
                App.EventService.PickShow = onPickShow;
                Closed += (s, e) =>
                {
                    if (App.EventService != null)
                    {
                        App.EventService.PickHide = null;
                        App.EventService.PickShow = null;
                    }
                };
            }

            ThemeManager.Initialize();
            applyWindowTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));
            // The panel starts expanded only when there are already groups to show.
            groupsVisible = ViewModel.Groups.Count > 0;
            applyPanelMode();
            // Keeps the count text and the rail button in step whenever groups are added or
            // removed.
            ViewModel.Groups.CollectionChanged += onGroupsChanged;
            updateRailMarkers();
        }

        // ====================== PANEL VISIBILITY ======================

        private bool groupsVisible;
        private const double GroupsWidth = 404;
        private const double BrowseWidth = 480;
        private const double NarrowWidth = 360;
        private const double GapWidth = 16;

        private void onToggleGroupsClick(object sender, RoutedEventArgs e)
        {
            groupsVisible = !groupsVisible;
            applyPanelMode();
        }

        private void applyPanelMode()
        {
            // The glyph points left when the panel is open (collapse) and right when it is closed
            // (expand).
            expandButton.Content = groupsVisible ? "\u25C2" : "\u25B8";
            expandButton.ToolTip = groupsVisible
                ? Lang.T("Скрыть список групп задания", "Hide SP Group List")
                : Lang.T("Показать список групп задания", "Show SP Group List");
            // Expanding raises MinWidth to 780 and sets Width to 900. Collapsing drops both to
            // 420.
            if (groupsVisible)
            {
                groupsPanel.Visibility = Visibility.Visible;
                MinWidth = 780;
                Width = 900;
            }
            else
            {
                groupsPanel.Visibility = Visibility.Collapsed;
                MinWidth = 420;
                Width = MinWidth;               // при отключении — сразу фиксируем компактный размер
            }
            updateRailMarkers();
        }

        private void updateRailMarkers()
        {
            // Returns without touching the UI when the named text element is not present.
            if (groupCountText == null) { return; }

            int count = ViewModel != null ? ViewModel.Groups.Count : 0;
            groupCountText.Text = count == 0
                ? Lang.T("Групп ещё нет", "No groups yet")
                : string.Format(Lang.T("Всего групп: {0}", "Total groups: {0}"), count);

            addGroupButton.Content = groupsVisible ? Lang.T("Скрыть\nспсок", "Hide\nSP") : Lang.T("Список\nгрупп", "Show\nSP");
            // The rail button is hidden only when there are no groups and the panel is collapsed.
            // With zero groups and the panel open it stays visible, so the panel can still be
            // hidden.
            addGroupButton.Visibility = count == 0 && !groupsVisible ? Visibility.Collapsed : Visibility.Visible;

            if (selectionCountText != null)
            {
                // Shows the same group count as the rail text.
                selectionCountText.Text = string.Format(Lang.T("Маркеры: {0}", "Markers: {0}"), count);
            }
        }

        // ====================== SAVE / EXPORT ======================

        private void onSaveSelectionClick(object sender, RoutedEventArgs e)
        {
            // Opens a non-modal editor pre-filled with the next default name and the current
            // new-group colour. On confirm, awaitSaveSelection stores the values and saves the
            // current selection as a group.
            openGroupEditor(IssueEditWindow.Mode.Save, nextGroupName(), string.Empty, ViewModel.NewGroupColor,
                (name, note, color) => awaitSaveSelection(name, note, color));
        }

        private void onRailNewClick(object sender, RoutedEventArgs e)
        {
            // Same editor as Save selection, but the confirm path creates an empty group and
            // reveals the panel.
            openGroupEditor(IssueEditWindow.Mode.Save, nextGroupName(), string.Empty, ViewModel.NewGroupColor,
                (name, note, color) => awaitNewGroup(name, note, color));
        }

        private void onExportClick(object sender, RoutedEventArgs e)
        {
            // The Model lists are taken before the dialog opens. The counts shown in the dialog
            // and the set that is exported both come from these lists.
            var snapshot = ViewModel.Groups
                .Select(g => g.Model)
                .ToList();
            var selectedSnapshot = ViewModel.MultiSelection
                .Select(g => g.Model)
                .ToList();
            // With no groups at all, nothing is shown and nothing is exported.
            if (snapshot.Count == 0) { return; }

            bool dark = ThemeManager.ForWindow(this);
            Brush textBrush = CreateBrush(dark ? "#F8FAFC" : "#24292F");
            Brush labelBrush = CreateBrush(dark ? "#94A3B8" : "#57606A");

            var exportDialog = new Window
            {
                Title = Lang.T("Экспорт в PowerPoint", "Export to PowerPoint"),
                Width = 420,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ShowInTaskbar = false,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                Background = CreateBrush(dark ? "#252D39" : "#F9F9F9"),
                Foreground = textBrush
            };

            var root = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };
            Func<string, TextBlock> createLabel = text => new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                Foreground = labelBrush,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 6)
            };
            Func<string, string, bool, RadioButton> createOption = (text, groupName, isChecked) => new RadioButton
            {
                Content = new TextBlock { Text = text, Foreground = textBrush },
                GroupName = groupName,
                IsChecked = isChecked,
                Margin = new Thickness(2, 0, 0, 7),
                VerticalContentAlignment = VerticalAlignment.Center
            };

            root.Children.Add(createLabel(Lang.T("Что экспортировать", "Export scope")));
            // "Selected" starts checked only when something is selected and the remembered scope
            // is 0. "All" gets the opposite condition, so exactly one of the two is checked.
            // Example: ppt_Scope 0 with no selection checks and enables only "All".
            RadioButton selectedOption = createOption(
                Lang.T($"Выделенные группы ({selectedSnapshot.Count})", $"Selected groups ({selectedSnapshot.Count})"),
                "scope", selectedSnapshot.Count > 0 && ppt_Scope == 0);
            selectedOption.IsEnabled = selectedSnapshot.Count > 0;
            RadioButton allOption = createOption(
                Lang.T($"Все группы ({snapshot.Count})", $"All groups ({snapshot.Count})"),
                "scope", selectedSnapshot.Count <= 0 || ppt_Scope != 0);
            root.Children.Add(selectedOption);
            root.Children.Add(allOption);

            TextBlock groupingLabel = createLabel(Lang.T("Группировка слайдов", "Slide grouping"));
            groupingLabel.Margin = new Thickness(0, 10, 0, 6);
            root.Children.Add(groupingLabel);
            RadioButton groupingFirst = createOption(Lang.T("По группам", "By group"), "grouping", ppt_Grouping == 0);
            RadioButton groupingSecond = createOption(Lang.T("По видам", "By view"), "grouping", ppt_Grouping == 1);
            RadioButton groupingThird = createOption(Lang.T("Без группировки", "No grouping"), "grouping", ppt_Grouping == 2);
            groupingFirst.ToolTip = Lang.T("Каждая группа — отдельный раздел", "Each group gets its own section");
            root.Children.Add(groupingFirst);
            root.Children.Add(groupingSecond);
            root.Children.Add(groupingThird);

            var showDateBox = new CheckBox
            {
                Content = new TextBlock { Text = Lang.T("Показывать дату", "Show date"), Foreground = textBrush },
                IsChecked = ppt_ShowDate,
                Margin = new Thickness(2, 10, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            root.Children.Add(showDateBox);
            var includeViewsBox = new CheckBox
            {
                Content = new TextBlock { Text = Lang.T("Включать виды", "Include views"), Foreground = textBrush },
                IsChecked = ppt_IncludeViews,
                Margin = new Thickness(2, 7, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            var blackBordersBox = new CheckBox
            {
                Content = new TextBlock { Text = Lang.T("Чёрная рамка у фото", "Black photo borders"), Foreground = textBrush },
                IsChecked = ppt_BlackPhotoBorders,
                Margin = new Thickness(2, 7, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            root.Children.Add(includeViewsBox);
            root.Children.Add(blackBordersBox);

            // Set only by the OK handler. Closing through Cancel, Esc (IsCancel) or the title bar
            // leaves it false, and the method returns.
            bool exportConfirmed = false;
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            var okButton = new Button
            {
                Content = Lang.T("Экспорт", "Export"),
                MinWidth = 92,
                Height = 32,
                Margin = new Thickness(6, 0, 0, 0),
                IsDefault = true,
                FontWeight = FontWeights.SemiBold,
                Background = CreateBrush("#0969DA"),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            var cancelButton = new Button
            {
                Content = Lang.T("Отмена", "Cancel"),
                MinWidth = 92,
                Height = 32,
                Margin = new Thickness(6, 0, 0, 0),
                IsCancel = true,
                Background = CreateBrush(dark ? "#334155" : "#F3F4F6"),
                Foreground = textBrush,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            okButton.Click += (_, __) =>
            {
                exportConfirmed = true;
                exportDialog.Close();
            };
            cancelButton.Click += (_, __) => exportDialog.Close();
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);
            root.Children.Add(buttons);
            exportDialog.Content = root;
            // Blocks until the dialog closes. The option controls are read afterwards.
            exportDialog.ShowDialog();
            if (!exportConfirmed)
            {
                return;
            }

            // Choices are remembered only after a confirmed export. Scope becomes 1 whenever
            // "Selected" is unchecked. Grouping falls back to 0 when neither the second nor the
            // third option is checked.
            ppt_Scope = selectedOption.IsChecked != true ? 1 : 0;
            ppt_Grouping = groupingSecond.IsChecked == true ? 1 : groupingThird.IsChecked == true ? 2 : 0;
            ppt_ShowDate = showDateBox.IsChecked == true;
            ppt_IncludeViews = includeViewsBox.IsChecked == true;
            ppt_BlackPhotoBorders = blackBordersBox.IsChecked == true;
            // Uses the selected groups only if that scope was chosen and the selection is not
            // empty; otherwise all groups are exported.
            List<IssueGroup> exportGroups = ppt_Scope == 0 && selectedSnapshot.Count > 0
                ? selectedSnapshot
                : snapshot;

            string suggestName = string.Empty;
            // Any failure while reading the document title leaves the suggested name empty, which
            // then falls back to the default prefix.
            try
            {
                suggestName = App.UIApp?.ActiveUIDocument?.Document?.Title ?? string.Empty;
            }
            catch
            {
            }
            // Every character that is not allowed in a file name becomes an underscore; for
            // example "A:B" becomes "A_B".
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                suggestName = suggestName.Replace(invalid, '_');
            }

            var sfd = new SaveFileDialog
            {
                Title = Lang.T("Сохранить презентацию", "Save presentation"),
                Filter = Lang.T("Презентация PowerPoint (*.pptx)|*.pptx", "PowerPoint presentation (*.pptx)|*.pptx"),
                FileName = string.Concat(string.IsNullOrWhiteSpace(suggestName) ? "ProsProgression" : suggestName, "_Issues_", DateTime.Now.ToString("yyyyMMdd_HHmm")),
                DefaultExt = ".pptx"
            };
            // The dialog's own overwrite prompt is turned off; Msg.ConfirmOverwrite asks instead,
            // and a refusal cancels the export.
            sfd.OverwritePrompt = false;
            if (sfd.ShowDialog(this) != true) return;
            if (!Msg.ConfirmOverwrite(this, sfd.FileName)) return;
            ViewModel.StatusMessage = Lang.T("Формируется документ листовки...", "Building page document...");
            // The completion callback is wrapped in Dispatcher.BeginInvoke, so it may be invoked
            // from any thread while the status and message boxes are still updated on the UI
            // thread. A non-null errorMessage marks a failure.
            App.EventService.RaiseExportPpt(exportGroups, (PptGrouping)ppt_Grouping, ppt_ShowDate, ppt_BlackPhotoBorders, ppt_IncludeViews, sfd.FileName, (outputPath, errorMessage, extraDetail) =>
                Dispatcher.BeginInvoke(new Action(() =>
            {
                if (errorMessage != null)
                {
                    ViewModel.StatusMessage = Lang.T("Ошибка экспорта", "Export failed");
                    Msg.Notify(this, Lang.T("Не удалось сохранить документ:\n", "Failed to save document:\n") + errorMessage, "Issue Record");
                    return;
                }
                ViewModel.StatusMessage = Lang.T("Документ листовки готов", "Page document ready");
                // extraDetail is appended only when the exporter supplies it. Choosing Yes opens
                // the file.
                if (Msg.Show(this,
                        Lang.T("Документ листовки сохранён:\n" + outputPath, "Page document saved:\n" + outputPath)
                        + (extraDetail != null ? "\n\n" + extraDetail : string.Empty)
                        + Lang.T("\n\nОткрыть файл?", "\n\nOpen the file?"),
                        "Issue Record", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // Opens the file with its shell-associated program; any failure is ignored.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outputPath) { UseShellExecute = true }); } catch { }
                }
            })));
        }

        private void onRenameSelectionClick(object sender, RoutedEventArgs e)
        {
            var sel = ViewModel.SelectedGroup;
            if (sel == null) { return; }
            // Edit mode passes the group itself as the last argument, whereas openGroupEditor
            // always passes null.
            IssueEditWindow win = new IssueEditWindow(ViewModel, IssueEditWindow.Mode.Edit, sel.Name, sel.Note, sel.ColorHex, sel)
            { Owner = this };
            // The editor is shown non-modally, so the selection can change while it is open. The
            // handler therefore sets sel as SelectedGroup again before filling the rename fields
            // and running the command.
            win.Confirmed += (name, comment, color) =>
            {
                ViewModel.SelectedGroup = sel;
                ViewModel.RenameGroupName = name;
                ViewModel.RenameGroupNote = comment;
                ViewModel.RenameGroupCommand.Execute(null);
                // The colour is changed only when it differs ignoring case, so "#ff0000" against
                // "#FF0000" is not treated as a change.
                if (!string.Equals(color, sel.ColorHex, StringComparison.OrdinalIgnoreCase))
                    ViewModel.ChangeGroupColor(sel, color);
            };
            win.Show();
        }

        private void onRefreshClick(object sender, RoutedEventArgs e)
            => ViewModel.RefreshData();

        /// <summary>
        /// Public entry point so outside code can trigger the same refresh as the Refresh button.
        /// </summary>
        public void NotifyDocumentChanged()
        {
            ViewModel.RefreshData();
        }

        private void onNewGroupColorClick(object sender, MouseButtonEventArgs e)
        {
            var dlg = new ColorPickerWindow(ViewModel.NewGroupColor) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                ViewModel.NewGroupColor = dlg.SelectedHex;
            }
        }

        private void onNoteTagClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked Border carries the group view model in its Tag; any other Tag resolves
            // to null and is ignored.
            editGroupColor((sender as Border)?.Tag as IssueGroupViewModel, e);
        }

        private void editGroupColor(IssueGroupViewModel group, MouseButtonEventArgs e)
        {
            if (group == null) { return; }
            var dlg = new ColorPickerWindow(group.ColorHex) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                ViewModel.ChangeGroupColor(group, dlg.SelectedHex);
            }
            // Marks the mouse event handled even when the picker is cancelled, so the click is not
            // routed further.
            e.Handled = true;
        }

        // ====================== SAVING THE GROUP ======================

        /// <summary>Опорная для Shift-блока — группа с последним явным действием (клик/Ctrl).</summary>
        private IssueGroupViewModel railAnchorGroup;

        private void onActivated(object sender, EventArgs e)
        {
            // Each time the window is activated, groups whose elements were deleted are
            // re-checked; any exception is swallowed.
            try { ViewModel?.CheckDeleted(); } catch { }
        }

        private void onPickHide()
        {
            // Dispatcher.Invoke runs the hide on the UI thread whatever thread the event service
            // calls from, and waits for it to finish.
            Dispatcher.Invoke(hideWindow);
        }

        private void hideWindow()
        {
            Hide();
        }

        private void onPickShow()
        {
            // Same marshalling as hiding; Activate brings the window back to the front after Show.
            Dispatcher.Invoke(showWindow);
        }

        private void showWindow()
        {
            Show();
            Activate();
        }

        private void onGroupsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            updateRailMarkers();
        }

        private void awaitSaveSelection(string name, string comment, string color)
        {
            // The editor values are stored on the view model before Execute, so the command sees
            // what the user confirmed.
            ViewModel.NewGroupName = name;
            ViewModel.NewGroupNote = comment;
            ViewModel.NewGroupColor = color;
            ViewModel.SaveSelectionCommand.Execute(null);
        }

        private void awaitNewGroup(string name, string comment, string color)
        {
            ViewModel.NewGroupName = name;
            ViewModel.NewGroupNote = comment;
            ViewModel.NewGroupColor = color;
            ViewModel.NewEmptyGroupCommand.Execute(null);
            // A newly created group is revealed by opening the panel if it is collapsed.
            if (!groupsVisible)
            {
                groupsVisible = true;
                applyPanelMode();
            }
        }

        /// <summary>Имя по умолчанию новой группы — «Гр.N»</summary>
        private string nextGroupName()
        {
            // The number depends only on the current count: with 3 groups the suggestion is
            // "Гр.4".
            int next = (ViewModel != null ? ViewModel.Groups.Count : 0) + 1;
            return string.Format("Гр.{0}", next);
        }

        private void openGroupEditor(IssueEditWindow.Mode mode, string name, string note, string highlightHex, System.Action<string, string, string> onConfirm)
        {
            // Non-modal editor with no existing group. The callback is called only on confirm.
            var win = new IssueEditWindow(ViewModel, mode, name, note, highlightHex, null) { Owner = this };
            win.Confirmed += (groupName, comment, color) => onConfirm(groupName, comment, color);
            win.Show();
        }

        private void onThemeToggleClick(object sender, RoutedEventArgs e)
        {
            // After toggling, both the window brushes and the toggle button are refreshed from the
            // new theme state.
            ThemeManager.ToggleWindow(this);
            applyWindowTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));
        }

        private void applyWindowTheme(bool dark)
        {
            // Both branches overwrite the same ten resource keys, so switching themes in either
            // direction replaces every themed brush.
            if (dark)
            {
                setBrush("WindowSynBgBrush", "#252D39");
                setBrush("SectionBgBrush", "#2F343C");
                setBrush("BorderBrush", "#2D3C51");
                setBrush("SecondaryTextBrush", "#94A3B8");
                setBrush("AccentBgBrush", "#3B82F6");
                setBrush("AccentBorderBrush", "#3B82F6");
                setBrush("PrimaryTextBrush", "#F8FAFC");
                setBrush("HoverBgBrush", "#334155");
                setBrush("IconActBrush", "#94A3B8");
                setBrush("ImageDeleteFgBrush", "#94A3B8");
                return;
            }
            setBrush("WindowSynBgBrush", "#F9F9F9");
            setBrush("SectionBgBrush", "#FFFFFF");
            setBrush("BorderBrush", "#D0D7DE");
            setBrush("SecondaryTextBrush", "#57606A");
            setBrush("AccentBgBrush", "#0969DA");
            setBrush("AccentBorderBrush", "#0969DA");
            setBrush("PrimaryTextBrush", "#24292F");
            setBrush("HoverBgBrush", "#F3F4F6");
            setBrush("IconActBrush", "#57606A");
            setBrush("ImageDeleteFgBrush", "#57606A");
        }

        private void setBrush(string key, string hex)
        {
            // Each call stores a fresh brush under the key in the window's own Resources,
            // replacing the previous entry.
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Static so the export dialog can reuse it. ColorConverter throws on a string it cannot
        /// parse as a colour.
        /// </summary>
        internal static Brush CreateBrush(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        private void onGroupSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selecting a group selects it directly. Selecting an element selects its parent
            // group; an element with no parent leaves the selection unchanged. Any other value
            // clears SelectedGroup.
            if (e.NewValue is IssueGroupViewModel group)
            {
                ViewModel.SelectedGroup = group;
                selectAndAnchor(group);
            }
            else if (e.NewValue is IssueElementViewModel element)
            {
                IssueGroupViewModel parentGroup = findGroupForElement(element);
                if (parentGroup != null)
                {
                    ViewModel.SelectedGroup = parentGroup;
                    selectAndAnchor(parentGroup);
                }
            }
            else
            {
                ViewModel.SelectedGroup = null;
            }
        }

        private IssueGroupViewModel findGroupForElement(IssueElementViewModel element)
        {
            // Linear scan; the first group whose Elements contains the element wins, and null
            // means no group owns it.
            foreach (var group in ViewModel.Groups)
            {
                if (group.Elements.Contains(element)) return group;
            }
            return null;
        }

        private void onRemoveElementClick(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            var ivm = btn?.Tag as IssueElementViewModel;
            if (ivm == null) { return; }
            var ig = findGroupForElement(ivm);
            if (ig == null) { return; }
            // Does nothing when the button has no element Tag or the element has no owning group.
            // Handled stops the click reaching the tree item.
            ViewModel.RemoveElement(ig, ivm);
            e.Handled = true;
        }

        private static TreeViewItem treeItemFromMouseEvent(MouseButtonEventArgs e)
        {
            // Walks up from the element actually hit. Visuals use the visual parent, and content
            // elements such as a Run use their content or logical parent. The nearest enclosing
            // TreeViewItem is returned, or null at the top of the tree.
            DependencyObject cur = e.OriginalSource as DependencyObject;
            while (cur != null)
            {
                if (cur is TreeViewItem tvi) return tvi;
                if (cur is System.Windows.Media.Visual || cur is System.Windows.Media.Media3D.Visual3D)
                {
                    cur = VisualTreeHelper.GetParent(cur) ?? LogicalTreeHelper.GetParent(cur);
                }
                else
                {
                    cur = (cur as FrameworkContentElement)?.Parent ?? LogicalTreeHelper.GetParent(cur);
                }
            }
            return null;
        }

        private void onGroupItemPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var tvi = sender as TreeViewItem;
            if (tvi == null) { return; }
            var ownerTvi = treeItemFromMouseEvent(e);
            // Preview events tunnel through every ancestor TreeViewItem. Comparing against the
            // nearest item lets only the clicked row act, not an enclosing group row.
            if (ownerTvi != tvi) { return; }
            var ivmGroup = tvi.DataContext as IssueGroupViewModel;
            if (ivmGroup == null) { return; }

            ModifierKeys mods = Keyboard.Modifiers;
            // Shift with an anchor marks the inclusive index range and clears everything else; for
            // example anchor 1 and click 4 mark indices 1 to 4. The anchor is kept. If either
            // group is no longer in the list, nothing changes.
            if ((mods & ModifierKeys.Shift) == ModifierKeys.Shift && railAnchorGroup != null)
            {
                int anchorIdx = ViewModel.Groups.IndexOf(railAnchorGroup);
                int clickIdx = ViewModel.Groups.IndexOf(ivmGroup);
                if (anchorIdx >= 0 && clickIdx >= 0)
                {
                    int rlow = Math.Min(anchorIdx, clickIdx), rhigh = Math.Max(anchorIdx, clickIdx);
                    for (int ri = 0; ri < ViewModel.Groups.Count; ri++)
                        ViewModel.Groups[ri].IsMultiSelected = ri >= rlow && ri <= rhigh;
                }
            }
            else if ((mods & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl toggles only this group and moves the anchor. When the group is toggled
                // off, the tree selection is cleared later at Input priority, after the TreeView
                // has finished its own click handling.
                ivmGroup.IsMultiSelected = !ivmGroup.IsMultiSelected;
                railAnchorGroup = ivmGroup;
                if (!ivmGroup.IsMultiSelected)
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!ivmGroup.IsMultiSelected && tvi.IsSelected)
                            tvi.IsSelected = false;
                    }), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                // A plain click marks only the clicked group and makes it the anchor.
                foreach (var g in ViewModel.Groups)
                    g.IsMultiSelected = ReferenceEquals(g, ivmGroup);
                railAnchorGroup = ivmGroup;
            }
            // The view model always receives the flags' final state, in list order.
            ViewModel.SetMultiSelection(ViewModel.Groups.Where(g => g.IsMultiSelected).ToList());
        }

        /// <summary>Якорь и одиночная отметка для группы, выбранной в списке простым кликом.
        /// При Shift/Ctrl — расширенное выделение, якорь не меняется.</summary>
        private void selectAndAnchor(IssueGroupViewModel group)
        {
            // Returns when Shift or Ctrl is held, so the range or toggle just set by the preview
            // handler is not overwritten by a single selection.
            if ((Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control)) != 0) return;
            foreach (var g in ViewModel.Groups)
                g.IsMultiSelected = ReferenceEquals(g, group);
            railAnchorGroup = group;
            ViewModel.SetMultiSelection(group != null
                ? new List<IssueGroupViewModel> { group }
                : new List<IssueGroupViewModel>());
        }

        private void onGroupItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var tvi = sender as TreeViewItem;
            if (tvi == null) { return; }
            var ownerTvi = treeItemFromMouseEvent(e);
            if (ownerTvi != tvi) { return; }
            var ivmGroup = tvi.DataContext as IssueGroupViewModel;
            if (ivmGroup == null) { return; }

            // The group is made SelectedGroup first, then zoomed to. Handled stops the
            // double-click from reaching outer items.
            ViewModel.SelectedGroup = ivmGroup;
            ViewModel.ZoomToGroupCommand.Execute(null);
            e.Handled = true;
        }

        private void onElementItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var tvi = sender as TreeViewItem;
            if (tvi == null) { return; }
            var ownerTvi = treeItemFromMouseEvent(e);
            if (ownerTvi != tvi) { return; }
            var ivmElem = tvi.DataContext as IssueElementViewModel;
            if (ivmElem == null) { return; }

            var ownerGroup = findGroupForElement(ivmElem);
            if (ownerGroup != null)
            {
                // The zoom to the element runs even when no owning group is found. In that case
                // SelectedGroup keeps its previous value.
                ViewModel.SelectedGroup = ownerGroup;
            }
            ViewModel.ZoomToElement(ivmElem);
            e.Handled = true;
        }
    }
}
