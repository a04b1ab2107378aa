/*
 * Handles two window actions: writing edited grid data back into the Revit model and exporting
 * grid data or saved schedules to Excel. The apply path commits pending edits and picks the table
 * of the selected tab, where tab 0 is scheduleTable and any other tab is mtoTable. It checks that
 * there is something to write, loads the fields of applyToRevitHandler, then raises
 * applyToRevitEvent and sets isDeliveryActive when the request is accepted. The export path calls
 * ShowScheduleDialog, which returns layout options and possibly a list of saved configurations.
 * Chosen configurations go through ExportSchedules; otherwise the current grid goes through a save
 * dialog and is either queued or exported directly, depending on isInitialized.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using BlockLang = QUANOVIO.Shared.Lang;
using ResourceStrings = Resources.Strings;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using QUANOVIO.Shared;
namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        private void OnApplyToRevitClick(object sender, RoutedEventArgs e)
        {
            // Returns at once while isDeliveryActive is set, so a second click cannot queue
            // another request while the first is still flagged.
            if (isDeliveryActive) return;
            // Edits must be committed first so that a cell still in edit mode is in the DataTable
            // before the row count and dirty checks read it.
            CommitGridEdits();
            bool isMainTab = tabControl.SelectedIndex == 0;
            DataTable targetData = isMainTab ? scheduleTable : mtoTable;

            if (targetData == null || targetData.Rows.Count == 0)
            {
                Msg.Notify(BlockLang.T(ResourceStrings.BKy(), ResourceStrings.BKZ()), BlockLang.T(ResourceStrings.Cd(), ResourceStrings.CE()), icon: MessageBoxImage.Information);
                return;
            }

            // Runs before the change checks below and before the table is handed to the handler.
            PropagateGroupValues(isMainTab);

            // The main tab counts as changed when IsDirty is set; the MTO tab uses
            // hasExistingMtoData instead. Deletions only count on the main tab, and only when
            // selectedIds is non-empty.
            bool hasMainChanges = isMainTab ? IsDirty : hasExistingMtoData;
            bool hasDeletedElements = isMainTab && selectedIds.Count > 0;
            if (!hasMainChanges && !hasDeletedElements)
            {
                // With nothing to apply, the notice depends on the other tab's flag. For example,
                // on the main tab with IsDirty false, no selectedIds and hasExistingMtoData true,
                // the first tab-specific notice is shown; with all flags false, the generic one is
                // shown.
                if (isMainTab ? hasExistingMtoData : IsDirty)
                    Msg.Notify(isMainTab ? BlockLang.T(ResourceStrings.Bkl(), ResourceStrings.BkM()) : BlockLang.T(ResourceStrings.Bkk(), ResourceStrings.BkL()), BlockLang.T(ResourceStrings.Cd(), ResourceStrings.CE()), icon: MessageBoxImage.Information);
                else
                    Msg.Notify(BlockLang.T(ResourceStrings.Bkm(), ResourceStrings.BkN()), BlockLang.T(ResourceStrings.Cd(), ResourceStrings.CE()), icon: MessageBoxImage.Information);
                return;
            }

            // Confirm deletion of removed elements
            bool deleteRemoved = false;
            if (hasDeletedElements)
            {
                // Both language variants splice in the selectedIds count. Answering No does not
                // cancel the apply: it only leaves deleteRemoved false, so the handler still
                // receives the IDs but with deletion switched off.
                var deleteResult = Msg.Show(
                    BlockLang.T(
                        ResourceStrings.Bkn() + selectedIds.Count + ResourceStrings.BkO(),
                        ResourceStrings.Bko() + selectedIds.Count + ResourceStrings.BkP()
                    ),
                    BlockLang.T(ResourceStrings.Bkp(), ResourceStrings.BkQ()), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                deleteRemoved = (deleteResult == MessageBoxResult.Yes);
            }

            List<string> paramNames;
            if (isMainTab)
            {
                // On the main tab, only parameters the user ticked in parameterItems are written.
                paramNames = parameterItems.Where(x => x.IsSelected).Select(x => x.Name).ToList();
            }
            else
            {
                // On the MTO tab, the writable columns come from the table itself, and the apply
                // stops if ConfirmDuplicateIds returns false. IsMtoMode and MtoMatIdColumn are set
                // before the empty-list check below, so they keep these values even when that
                // check returns.
                paramNames = GetWritableColumnNames(targetData);
                if (!ConfirmDuplicateIds(targetData)) return;
                applyToRevitHandler.IsMtoMode = true;
                applyToRevitHandler.MtoMatIdColumn = ResourceStrings.axP();
            }

            if (paramNames.Count == 0)
            {
                Msg.Notify(this, BlockLang.T(ResourceStrings.Bkb(), ResourceStrings.BkC()), BlockLang.T(ResourceStrings.Cd(), ResourceStrings.CE()));
                return;
            }

            applyToRevitHandler.ScheduleData = targetData;
            applyToRevitHandler.ParameterNames = paramNames;
            // A new list is built from selectedIds, so later changes to selectedIds in the window
            // do not alter the list the handler holds. The MTO tab always sends an empty list.
            applyToRevitHandler.DeletedElementIds = isMainTab ? new List<long>(selectedIds) : new List<long>();
            applyToRevitHandler.DeleteRemovedElements = deleteRemoved;
            // The baseline depends on the tab: snapshotTable for the main tab, linkedOriginalData
            // for MTO. It is sent with SkipUnchanged set to true.
            applyToRevitHandler.OriginalData = isMainTab ? snapshotTable : linkedOriginalData;
            applyToRevitHandler.SkipUnchanged = true;
            // IsMtoMode is assigned on both branches here, so a value left over from an earlier
            // MTO apply is reset to false for the main tab.
            if (!isMainTab) applyToRevitHandler.IsMtoMode = true;
            else applyToRevitHandler.IsMtoMode = false;
            // The cast selects the overload that takes a list of row/string pairs, and null is
            // passed to it.
            AddCellValues((List<KeyValuePair<DataRow, string>>)null);
            // isDeliveryActive becomes true only when RaiseQueued reports Accepted; any other
            // result leaves the button usable. The status message below is set either way.
            isDeliveryActive = SafeEvent.RaiseQueued(applyToRevitEvent) == Autodesk.Revit.UI.ExternalEventRequest.Accepted;
            SetMessage(BlockLang.T(ResourceStrings.Bkq(), ResourceStrings.BkR()));
        }

        private string GetDefaultFileName(bool isMain)
        {
            // A null defaultFileName is replaced by a resource string before sanitizing. If the
            // sanitized name is blank, the tab-specific fallback names below are used.
            string activeProfile = SanitizeFileName(defaultFileName ?? ResourceStrings.p());
            if (!string.IsNullOrWhiteSpace(activeProfile)) return activeProfile;
            if (!isMain) return ResourceStrings.Bkr();
            return ResourceStrings.VN();
        }

        private void OnExcelExportClick(object sender, RoutedEventArgs e)
        {
            CommitGridEdits();
            bool isMainTab = tabControl.SelectedIndex == 0;
            DataTable targetData = isMainTab ? scheduleTable : mtoTable;

            // Saved schedules only count when the window is not initialized. With neither
            // condition true, an empty table ends the export here. When saved schedules exist, the
            // dialog still opens for an empty grid, so one of them can be chosen.
            bool hasSavedSchedules = !isInitialized && scheduleConfigs != null && scheduleConfigs.Any(c => c != null);
            if (!isInitialized && !hasSavedSchedules)
            {
                if (targetData == null || targetData.Rows.Count == 0)
                {
                    Msg.Notify(BlockLang.T(ResourceStrings.BkS(), ResourceStrings.Bks()), BlockLang.T(ResourceStrings.Cd(), ResourceStrings.CE()), icon: MessageBoxImage.Information);
                    return;
                }
            }

            List<ScheduleConfig> selectedConfigs;
            // A null result means the dialog was cancelled or its selection was rejected. A
            // non-empty selectedConfigs list hands the whole export to ExportSchedules.
            ExcelExportOptions options = ShowScheduleDialog(targetData, isMainTab, out selectedConfigs);
            if (options == null) return;
            if (selectedConfigs != null && selectedConfigs.Count > 0)
            {
                ExportSchedules(selectedConfigs, options);
                return;
            }

            // Catches the case where saved schedules existed but none were chosen and the grid has
            // no rows.
            if (!isInitialized && (targetData == null || targetData.Rows.Count == 0))
            {
                Msg.Notify(BlockLang.T(ResourceStrings.BkS(), ResourceStrings.Bks()), BlockLang.T(ResourceStrings.Cd(), ResourceStrings.CE()), icon: MessageBoxImage.Information);
                return;
            }

            // The FilterIndex and the default extension both follow isDeliveryRunning, so the
            // preselected filter matches the suggested name.
            var fileDialog = new SaveFileDialog
            {
                Title = isInitialized ? BlockLang.T(ResourceStrings.Bkt(), ResourceStrings.BkU()) : BlockLang.T(ResourceStrings.BkT(), ResourceStrings.aCf()),
                Filter = ExportFilter,
                FilterIndex = isDeliveryRunning ? 2 : 1,
                FileName = GetDefaultFileName(isMainTab) + (isDeliveryRunning ? ResourceStrings.Xl() : ResourceStrings.zu())
            };
            // The dialog's own overwrite prompt is off. Msg.ConfirmOverwrite is asked after
            // EnsureExtension, so the check runs on the final file name.
            fileDialog.OverwritePrompt = false;

            bool? result = fileDialog.ShowDialog();
            if (result != true) return;

            // Ensure filename has the correct extension for the selected filter type
            fileDialog.FileName = EnsureExtension(fileDialog.FileName, fileDialog.FilterIndex);
            if (!Msg.ConfirmOverwrite(this, fileDialog.FileName))
                return;

            // When initialized, the export is queued through QueueExcelExport; otherwise
            // ExportTable writes the file directly.
            if (isInitialized)
            {
                QueueExcelExport(fileDialog.FileName, options);
                return;
            }
            ExportTable(fileDialog.FileName, false, options);
        }

        /// <summary>
        /// Builds the export dialog inside state.Host.Panel; sections appear in the order they are
        /// added. The saved-schedule section appears only when not initialized and at least one
        /// non-null config exists. The result is null when the dialog is not accepted or when the
        /// selection is rejected.
        /// </summary>
        private ExcelExportOptions ShowScheduleDialog(DataTable table, bool isMainTab, out List<ScheduleConfig> selectedConfigs)
        {
            var state = new ScheduleDialogState();
            state.Owner = this;
            selectedConfigs = null;
            int rowCount = table != null ? table.Rows.Count : 0;
            List<ScheduleConfig> savedSchedules = !isInitialized && scheduleConfigs != null
                ? scheduleConfigs.Where(c => c != null).ToList()
                : new List<ScheduleConfig>();
            state.Host = CreateThemedWindow(BlockLang.T(ResourceStrings.Bku(), ResourceStrings.BkV()), 480, ResourceStrings.aao());

            RadioButton currentGridRadio = null;
            state.SelectOptionRadio = null;
            state.ItemList = null;
            if (savedSchedules.Count > 0)
            {
                // Row count text is formatted into both language variants. With zero rows, a
                // separate text is used instead.
                string currentGridText = rowCount <= 0
                    ? BlockLang.T(ResourceStrings.BkW(), ResourceStrings.Bkw())
                    : BlockLang.T(
                        ResourceStrings.BkX() + rowCount.ToString(ResourceStrings.zJ()) + ResourceStrings.zj(),
                        ResourceStrings.Bkx() + rowCount.ToString(ResourceStrings.zJ()) + ResourceStrings.zK());

                // Both radios share one group name. With rowCount 0, the current-grid radio is
                // disabled and unchecked and the select radio starts checked; with rows present,
                // the current-grid radio starts checked.
                currentGridRadio = new RadioButton
                {
                    GroupName = ResourceStrings.Bkv(),
                    IsChecked = rowCount > 0,
                    Cursor = Cursors.Hand,
                    Foreground = state.Host.HighlightBrush,
                    FontSize = 12.5,
                    Margin = new Thickness(2, 0, 0, 4),
                    IsEnabled = rowCount > 0,
                    Content = CreateTextBlock(currentGridText)
                };

                state.SelectOptionRadio = new RadioButton
                {
                    GroupName = ResourceStrings.Bkv(),
                    Cursor = Cursors.Hand,
                    IsChecked = rowCount == 0,
                    Foreground = state.Host.HighlightBrush,
                    FontSize = 12.5,
                    Margin = new Thickness(2, 0, 0, 6),
                    Content = CreateTextBlock(BlockLang.T(ResourceStrings.BkY(), ResourceStrings.Bky()))
                };

                // Extended selection lets several saved schedules be picked. Each one later
                // becomes a separate export.
                state.ItemList = new ListBox
                {
                    Height = 150,
                    Margin = new Thickness(2, 0, 0, 0),
                    SelectionMode = SelectionMode.Extended,
                    ItemsSource = savedSchedules,
                    DisplayMemberPath = ResourceStrings.BQ(),
                    Background = state.Host.ErrorBrush,
                    Foreground = state.Host.HighlightBrush,
                    BorderBrush = state.Host.WarningBrush,
                    FontSize = 12.5
                };

                state.Host.Panel.Children.Add(currentGridRadio);
                state.Host.Panel.Children.Add(state.SelectOptionRadio);
                state.Host.Panel.Children.Add(state.ItemList);
            }

            // OptionPanel is created collapsed and is only added to the panel when initialized.
            // IsFixed below reads its Visibility, so the second radio counts only while the panel
            // is visible.
            state.OptionPanel = new StackPanel { Visibility = Visibility.Collapsed };
            // Uses the count of reservationPlan.EffectiveProfileEntries when initialized,
            // otherwise 0.
            state.ItemCount = isInitialized ? reservationPlan.EffectiveProfileEntries.Count : 0;
            state.FirstOptionRadio = CreateRadioButton(state.Host, ResourceStrings.BkZ(), BlockLang.T(ResourceStrings.Bkz(), ResourceStrings.BLA()), true);
            state.SecondOptionRadio = CreateRadioButton(state.Host, ResourceStrings.BkZ(), BlockLang.T(ResourceStrings.BLa(), ResourceStrings.BLB()), false);
            if (isInitialized)
            {
                // The second radio's initial state comes from reservationPlan.ExcelOneFileSheets.
                state.SecondOptionRadio.IsChecked = reservationPlan.ExcelOneFileSheets;
                state.OptionPanel.Children.Add(CreateHeader(state.Host, BlockLang.T(ResourceStrings.BLb(), ResourceStrings.BLC())));
                state.OptionPanel.Children.Add(state.FirstOptionRadio);
                state.OptionPanel.Children.Add(state.SecondOptionRadio);
                state.Host.Panel.Children.Add(state.OptionPanel);
            }

            RadioButton nativeScheduleRadio = null;
            // The data-source section exists only when initialized and
            // reservationPlan.DoNativeSchedule is set. In every other case nativeScheduleRadio
            // stays null and isPinned comes out false.
            if (isInitialized && reservationPlan.DoNativeSchedule)
            {
                state.Host.Panel.Children.Add(CreateHeader(state.Host, BlockLang.T(ResourceStrings.BLc(), ResourceStrings.BLD())));
                RadioButton gridSourceRadio = CreateRadioButton(state.Host, ResourceStrings.BLd(), BlockLang.T(ResourceStrings.BLE(), ResourceStrings.BLe()), true);
                nativeScheduleRadio = CreateRadioButton(state.Host, ResourceStrings.BLd(), BlockLang.T(ResourceStrings.BLF(), ResourceStrings.BLf()), false);
                nativeScheduleRadio.IsChecked = reservationPlan.ExcelFromNativeSchedule;
                state.Host.Panel.Children.Add(gridSourceRadio);
                state.Host.Panel.Children.Add(nativeScheduleRadio);
                state.Host.Panel.Children.Add(new TextBlock
                {
                    Text = BlockLang.T(ResourceStrings.BLG(), ResourceStrings.BLg()),
                    FontSize = 10.5,
                    Foreground = state.Host.NormalBrush,
                    Margin = new Thickness(22, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            state.Host.Panel.Children.Add(CreateHeader(state.Host, BlockLang.T(ResourceStrings.aNQ(), ResourceStrings.BLH())));
            RadioButton plainLayoutRadio = CreateRadioButton(state.Host, ResourceStrings.BLh(), BlockLang.T(ResourceStrings.BLI(), ResourceStrings.BLi()), true);
            RadioButton footerLayoutRadio = CreateRadioButton(state.Host, ResourceStrings.BLh(), BlockLang.T(ResourceStrings.BLJ(), ResourceStrings.BLj()), false);
            state.Host.Panel.Children.Add(plainLayoutRadio);
            state.Host.Panel.Children.Add(footerLayoutRadio);
            state.Host.Panel.Children.Add(new TextBlock
            {
                Text = BlockLang.T(ResourceStrings.BLK(), ResourceStrings.BLk()),
                FontSize = 10.5,
                Foreground = state.Host.NormalBrush,
                Margin = new Thickness(22, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            // Handlers are attached first, and then OnChanged runs once so the initial control
            // state is settled before the dialog appears.
            state.OnChanged = state.UpdateSelectionState;
            if (currentGridRadio != null)
                currentGridRadio.Checked += state.OnRadioChecked;
            if (state.SelectOptionRadio != null)
                state.SelectOptionRadio.Checked += state.OnRadioUnchecked;
            if (state.ItemList != null)
                state.ItemList.SelectionChanged += state.OnSelectionChanged;
            state.OnChanged();
            // IsAccepted is reset to false, so closing the window any way other than
            // AcceptAndClose makes the method return null.
            state.IsAccepted = false;

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            Button okButton = CreateDialogButton(state.Host, BlockLang.T(ResourceStrings.Wv(), ResourceStrings.WW()), true);
            Button cancelButton = CreateDialogButton(state.Host, BlockLang.T(ResourceStrings.BR(), ResourceStrings.Br()), false);
            okButton.Click += state.AcceptAndClose;
            cancelButton.Click += state.CancelAndClose;
            buttonRow.Children.Add(okButton);
            buttonRow.Children.Add(cancelButton);
            state.Host.Panel.Children.Add(buttonRow);

            // ShowDialog blocks until the window closes.
            state.Host.OwnerWindow.ShowDialog();
            if (!state.IsAccepted) return null;

            // When the select-schedules option is checked and nothing is selected, a notice is
            // shown and null is returned, which cancels the whole export. Otherwise
            // selectedConfigs stays null.
            if (state.SelectOptionRadio != null && state.SelectOptionRadio.IsChecked == true)
            {
                List<ScheduleConfig> picked = state.ItemList.SelectedItems.Cast<ScheduleConfig>().ToList();
                if (picked.Count == 0)
                {
                    Msg.Notify(this, BlockLang.T(ResourceStrings.BLL(), ResourceStrings.BLl()), BlockLang.T(ResourceStrings.Cd(), ResourceStrings.CE()));
                    return null;
                }
                selectedConfigs = picked;
            }

            // HasHeader is always true; the other flags come from the radios as they were when the
            // dialog closed.
            return new ExcelExportOptions
            {
                HasHeader = true,
                hasFooter = footerLayoutRadio.IsChecked == true,
                IsFixed = state.OptionPanel.Visibility == Visibility.Visible && state.SecondOptionRadio.IsChecked == true,
                isPinned = nativeScheduleRadio != null && nativeScheduleRadio.IsChecked == true
            };
        }

        private void ExportSchedules(List<ScheduleConfig> configs, ExcelExportOptions options)
        {
            // Drops schedules without categories from the caller's list itself, so the caller's
            // list is modified too.
            foreach (ScheduleConfig empty in configs.Where(c => (c.IsMtoTab ? c.SelectedMtoCategories : c.SelectedCategories) is not { Count: > 0 }).ToList())
                configs.Remove(empty);

            // When every config is filtered out, the export stops with a notice before any file
            // dialog opens.
            if (configs.Count == 0)
            {
                Msg.Notify(this, BlockLang.T(ResourceStrings.BLM(), ResourceStrings.BLm()), BlockLang.T(ResourceStrings.Cd(), ResourceStrings.CE()));
                return;
            }

            // With more than one config, the file name is the default for the first config's tab.
            // With a single config, it is that config's sanitized name, falling back to the
            // default. Either way the extension follows isDeliveryRunning.
            bool isBatch = configs.Count > 1;
            var fileDialog = new SaveFileDialog
            {
                Title = isBatch ? BlockLang.T(ResourceStrings.BLN(), ResourceStrings.BLn()) : BlockLang.T(ResourceStrings.BkT(), ResourceStrings.aCf()),
                Filter = ExportFilter,
                FilterIndex = isDeliveryRunning ? 2 : 1,
                FileName = (isBatch
                        ? GetDefaultFileName(!configs[0].IsMtoTab)
                        : SanitizeFileName(configs[0].Name ?? GetDefaultFileName(!configs[0].IsMtoTab)))
                    + (isDeliveryRunning ? ResourceStrings.Xl() : ResourceStrings.zu())
            };
            fileDialog.OverwritePrompt = false;

            bool? result = fileDialog.ShowDialog();
            if (result != true) return;

            // Ensure filename has the correct extension for the selected filter type
            fileDialog.FileName = EnsureExtension(fileDialog.FileName, fileDialog.FilterIndex);
            if (!Msg.ConfirmOverwrite(this, fileDialog.FileName))
                return;

            // Several configs go to the overload that takes the chosen file name and returns
            // straight away.
            if (isBatch)
            {
                ExportSchedules(configs, fileDialog.FileName, options);
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // currentProfileName is cleared and discardNextPreload is set before
                // ApplyScheduleConfig loads the config into the window; ExportTable then writes
                // the resulting grid.
                currentProfileName = null;
                discardNextPreload = true;
                ApplyScheduleConfig(configs[0]);
                ExportTable(fileDialog.FileName, false, options);
            }
            catch (Exception ex)
            {
                // Any exception from applying or writing is reported through ShowFileError along
                // with the file path.
                ShowFileError(BlockLang.T(ResourceStrings.BLO(), ResourceStrings.BLo()), ex, fileDialog.FileName);
            }
            finally
            {
                // The finally block restores the cursor even when the export throws.
                Mouse.OverrideCursor = null;
            }
        }
    }
}
