/*
 * Shows the sheets of the open Revit document in a DataGrid bound to a SheetEditViewModel table,
 * and routes every Revit-side operation through a SheetEditRequestHandler run by an ExternalEvent.
 * Each button builds a SheetEditRequest, and SendRequest stores it in the handler before raising
 * the event. Results come back through view model events. DataRefreshed rebinds the grid and
 * appends parameter columns, while TitleblockTypesLoaded and AvailableParametersLoaded run a
 * one-shot pending action, so dialogs that need that data open only after it has arrived. In
 * selection mode the editing controls are hidden and the chosen sheet ids go to SelectionBroker.
 * Theme brushes are written into the window's Resources, where DynamicResource references pick
 * them up.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using QUANOVIO.SheetEdit.Handlers;
using QUANOVIO.SheetEdit.Helpers;
using QUANOVIO.SheetEdit.ViewModels;
using QUANOVIO.Shared;
using QUANOVIO.ViewEdit;

namespace QUANOVIO.SheetEdit.Views
{
    public partial class SheetEditWindow : Window
    {
        /// <summary>
        /// Revit's mechanism for running the handler inside a valid API context; this window raises
        /// it only through SendRequest.
        /// </summary>
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// Receives each request through SetRequest before the event is raised, and is given the
        /// view model in the constructor so it can write results back.
        /// </summary>
        private readonly SheetEditRequestHandler _handler;
        private readonly UIApplication _uiApp;
        private readonly SheetEditViewModel _viewModel;
        /// <summary>
        /// Names of parameter columns added by AddParameterColumn and dropped by
        /// RemoveParameterButton_Click, kept alongside the grid's own column list.
        /// </summary>
        private readonly List<string> _parameterColumns = new();
        /// <summary>
        /// Fixed at construction; when true the window acts as a sheet picker whose confirm button
        /// hands ids to SelectionBroker instead of editing.
        /// </summary>
        private readonly bool _selectionMode;
        /// <summary>
        /// One-shot continuation set by a click that first fetches data, then run and cleared by
        /// the matching loaded event. A second such click before the first reply arrives replaces
        /// it.
        /// </summary>
        private Action _pendingAction;

        public SheetEditWindow(ExternalEvent externalEvent, SheetEditRequestHandler handler, UIApplication uiApp, bool selectionMode = false)
        {
            // Must run first so the named controls and the Resources dictionary exist before
            // ApplyTheme writes brushes and SetupColumns touches SheetGrid.
            InitializeComponent();
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));

            _externalEvent = externalEvent;
            _handler = handler;
            _uiApp = uiApp;
            _selectionMode = selectionMode;

            _viewModel = new SheetEditViewModel();
            // The handler and the window share this single view model instance; the handler fills
            // it, and the events subscribed below tell the window when it has done so.
            _handler.ViewModel = _viewModel;
            DataContext = _viewModel;

            // Subscribed before the first LoadSheets request is sent, so the first refresh cannot
            // be missed.
            _viewModel.DataRefreshed += OnDataRefreshed;
            _viewModel.AvailableParametersLoaded += OnAvailableParametersLoaded;
            _viewModel.TitleblockTypesLoaded += OnTitleblockTypesLoaded;

            // The fixed columns go in first; parameter columns are only appended after them, by
            // OnDataRefreshed.
            SetupColumns();

            if (_selectionMode)
            {
                SelectSheetsButton.Visibility = Visibility.Visible;
                Title = Lang.T("Sheet Edit - Select Sheets", "Sheet Edit - シート選択");

                // Selection mode: hide all editing buttons
                CreateSheetButton.Visibility = Visibility.Collapsed;
                DeleteSheetsButton.Visibility = Visibility.Collapsed;
                ChangeTitleblockButton.Visibility = Visibility.Collapsed;
                AddParameterButton.Visibility = Visibility.Collapsed;
                RemoveParameterButton.Visibility = Visibility.Collapsed;
                ExportExcelButton.Visibility = Visibility.Collapsed;
                ImportExcelButton.Visibility = Visibility.Collapsed;
                ApplyChangesButton.Visibility = Visibility.Collapsed;
                ToggleReadOnlyButton.Visibility = Visibility.Collapsed;
                FirstSeparator.Visibility = Visibility.Collapsed;
                SecondSeparator.Visibility = Visibility.Collapsed;
                ThirdSeparator.Visibility = Visibility.Collapsed;
                FourthSeparator.Visibility = Visibility.Collapsed;
                FifthSeparator.Visibility = Visibility.Visible;
            }

            // The first load uses doRefreshAfter true, so the window opens showing the busy state
            // until the handler reports back.
            SendRequest(new SheetEditRequest { Type = RequestType.LoadSheets });
        }

        /// <summary>
        /// Flips the stored theme for this window, then repaints from the stored value so the
        /// brushes and the toggle button agree.
        /// </summary>
        private void ThemeButton_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Both branches set the same 21 resource keys, so switching themes never leaves a brush
        /// from the other theme behind. Elements that reference these keys through DynamicResource,
        /// including the read-only cell style, update without being rebuilt.
        /// </summary>
        private void ApplyTheme(bool isDark)
        {
            if (isDark)
            {
                SetBrush("ColorBgWindow", "#1A1A1E");
                SetBrush("ColorBgCard", "#252529");
                SetBrush("ColorBgHeader", "#252529");
                SetBrush("ColorBgCanvas", "#0D0D10");
                SetBrush("ColorBorder", "#2E2E33");
                SetBrush("ColorTextTertiary", "#777777");
                SetBrush("ColorBorderFocus", "#004C42");
                SetBrush("ColorAccentGreen", "#00F0FF");
                SetBrush("ColorBgInput", "#0D0D10");
                SetBrush("ColorBgSubtle", "#2F363E");
                SetBrush("ColorOverlayMedium", "#007F58");
                SetBrush("ColorAccentGreenDark", "#004C42");
                SetBrush("ColorBorderCard", "#00FFFFFF");
                SetBrush("ColorAccentGreenHover", "#4A0F1D");
                SetBrush("ColorAccentGreenLight", "#8071FE");
                SetBrush("ColorTextPrimary", "#CCCCCC");
                SetBrush("ColorRowAlternateBg", "#0D0D10");
                SetBrush("ColorBorderLighter", "#2F363E");
                SetBrush("ColorAccentGreenPressed", "#004C42");
                SetBrush("ColorBgOuter", "#050508");
                SetBrush("ColorErrorRed", "#FF1744");
            }
            else
            {
                SetBrush("ColorBgWindow", "#F5F5F5");
                SetBrush("ColorBgCard", "#FFFFFF");
                SetBrush("ColorBgHeader", "#FFFFFF");
                SetBrush("ColorBgCanvas", "#EEEEEE");
                SetBrush("ColorBorder", "#D7F320");
                SetBrush("ColorTextTertiary", "#999999");
                SetBrush("ColorBorderFocus", "#00FFFFFF");
                SetBrush("ColorAccentGreen", "#F5FE71");
                SetBrush("ColorBgInput", "#FFFFFF");
                SetBrush("ColorBgSubtle", "#F5F5F5");
                SetBrush("ColorOverlayMedium", "#A9A9A9");
                SetBrush("ColorAccentGreenDark", "#680DF9");
                SetBrush("ColorBorderCard", "#E0E0E0");
                SetBrush("ColorAccentGreenHover", "#D3B9FF");
                SetBrush("ColorAccentGreenLight", "#8071FE");
                SetBrush("ColorTextPrimary", "#333333");
                SetBrush("ColorRowAlternateBg", "#EEEEEE");
                SetBrush("ColorBorderLighter", "#B1A16D");
                SetBrush("ColorAccentGreenPressed", "#920830");
                SetBrush("ColorBgOuter", "#DD900D0D");
                SetBrush("ColorErrorRed", "#D32F2F");
            }

            // Toggle text + color
            if (ThemeButton != null)
            {
                ThemeManager.SetToggle(ThemeButton, isDark);
            }
        }

        /// <summary>
        /// ColorConverter parses the hex string, including the eight-digit form with alpha, and
        /// throws for a string it cannot parse. Each call puts a new brush object under the key.
        /// </summary>
        private void SetBrush(string key, string hex)
        {
            Resources[key] = new SolidColorBrush(
                (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Clears first so the grid starts with only these four fixed columns; the title block and
        /// status columns are created read-only.
        /// </summary>
        private void SetupColumns()
        {
            SheetGrid.Columns.Clear();
            AddColumn("#", SheetEditViewModel.COL_NUMBER, 100);
            AddColumn("Sheet Name", SheetEditViewModel.COL_NAME, 220);
            AddColumn("Title Block", "TitleblockName", 200, true);
            AddColumn("Status", SheetEditViewModel.COL_SCALE, 120, true);
        }

        /// <summary>
        /// The binding path is a DataTable column name, resolved against each DataRowView of the
        /// bound DefaultView. A read-only column also gets the themed read-only cell style.
        /// </summary>
        private void AddColumn(string header, string binding, double width, bool readOnly = false)
        {
            var col = new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(binding),
                Width = new DataGridLength(width),
                IsReadOnly = readOnly
            };

            if (readOnly)
            {
                col.CellStyle = CreateReadOnlyCellStyle();
            }

            SheetGrid.Columns.Add(col);
        }

        /// <summary>
        /// The header carries the lock mark when the view model lists the parameter as read-only,
        /// but the binding path stays the bare name so it still matches the table column.
        /// </summary>
        private void AddParameterColumn(string paramName)
        {
            // OnDataRefreshed calls this on every load, so a column that already has this header,
            // with or without the lock mark, is left as it is.
            if (SheetGrid.Columns.Any(c => c.Header?.ToString() == paramName
                || c.Header?.ToString() == paramName + " \uD83D\uDD12"))
            {
                return;
            }
            // Read-only state is decided only when the column is first created. Because existing
            // columns are skipped above, a later change to ReadOnlyParameterNames does not restyle
            // a column already shown.
            bool isReadOnly = _viewModel.ReadOnlyParameterNames.Contains(paramName);

            var col = new DataGridTextColumn
            {
                Header = isReadOnly ? paramName + " \uD83D\uDD12" : paramName,
                Binding = new System.Windows.Data.Binding(paramName),
                Width = new DataGridLength(140),
                IsReadOnly = isReadOnly
            };

            if (isReadOnly)
            {
                col.CellStyle = CreateReadOnlyCellStyle();
            }

            SheetGrid.Columns.Add(col);
            _parameterColumns.Add(paramName);
        }

        /// <summary>
        /// Builds a new Style on every call. Its colours are DynamicResource references to theme
        /// keys, so ApplyTheme can change them after the columns exist.
        /// </summary>
        private Style CreateReadOnlyCellStyle()
        {
            var style = new Style(typeof(DataGridCell));
            style.Setters.Add(new Setter(BackgroundProperty,
                new DynamicResourceExtension("ColorBgSubtle")));
            style.Setters.Add(new Setter(ForegroundProperty,
                new DynamicResourceExtension("ColorTextTertiary")));
            style.Setters.Add(new Setter(BorderThicknessProperty,
                new Thickness(0)));
            return style;
        }

        /// <summary>
        /// Runs after the handler refreshes the table. Reassigning ItemsSource rebinds the grid to
        /// the current table's view, and a null table clears the grid. Columns are only added here;
        /// they are removed only in RemoveParameterButton_Click.
        /// </summary>
        private void OnDataRefreshed()
        {
            SheetGrid.ItemsSource = _viewModel.SheetTable?.DefaultView;

            foreach (var paramName in _viewModel.ActiveParameterNames)
            {
                AddParameterColumn(paramName);
            }
        }

        /// <summary>
        /// This is a two-step flow: fetch the title block types, and OnTitleblockTypesLoaded then
        /// opens the dialog with them.
        /// </summary>
        private void CreateSheetButton_Click(object sender, RoutedEventArgs e)
        {
            _pendingAction = ShowCreateSheetDialog;
            // doRefreshAfter false leaves IsBusy and the status text unchanged for this lookup.
            SendRequest(new SheetEditRequest { Type = RequestType.GetTitleblockTypes }, doRefreshAfter: false);
        }

        private void OnTitleblockTypesLoaded()
        {
            // Runs the continuation stored by the last click, then clears it, so a later load of
            // the same data does not reopen a dialog.
            _pendingAction?.Invoke();
            _pendingAction = null;
        }

        /// <summary>
        /// The dialog is modal, and cancelling or closing it sends nothing. On OK, all the sheets
        /// to create and the chosen title block id go out in one CreateSheet request, which uses
        /// the busy state.
        /// </summary>
        private void ShowCreateSheetDialog()
        {
            var createDialog = new CreateSheetDialog(_viewModel.TitleblockTypes)
            {
                Owner = this
            };

            if (createDialog.ShowDialog() != true)
            {
                return;
            }

            SendRequest(new SheetEditRequest
            {
                Type = RequestType.CreateSheet,
                NewSheetList = createDialog.SheetsToCreate,
                TitleblockTypeId = createDialog.SelectedTitleblockId
            });
        }

        private void DeleteSheetsButton_Click(object sender, RoutedEventArgs e)
        {
            // OfType drops any selected item that is not a DataRowView before the rows are taken.
            var selectedRows = SheetGrid.SelectedItems.OfType<DataRowView>()
                .Select(v => v.Row)
                .ToList();

            if (selectedRows.Count == 0)
            {
                Msg.Notify(Lang.T("No sheets selected.", "シートが選択されていません。"), Lang.T("Info", "情報"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The count shown is the number of selected rows; they are turned into sheet ids only
            // after the user confirms.
            var result = Msg.Show(
                Lang.T($"Are you sure you want to delete {selectedRows.Count} sheet(s)?\n\nThis action cannot be undone.", $"{selectedRows.Count} 件のシートを削除してもよろしいですか？\n\nこの操作は元に戻せません。"),
                Lang.T("Confirm Delete", "削除確認"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            var sheetIds = _viewModel.GetSheetIds(selectedRows);
            SendRequest(new SheetEditRequest
            {
                Type = RequestType.DeleteSheets,
                TargetSheetIds = sheetIds
            });
        }

        private void ChangeTitleblockButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedRows = SheetGrid.SelectedItems.OfType<DataRowView>()
                .Select(v => v.Row)
                .ToList();

            if (selectedRows.Count == 0)
            {
                Msg.Notify(Lang.T("No sheets selected.", "シートが選択されていません。"), Lang.T("Info", "情報"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The lambda captures the rows selected at click time, so the dialog acts on them even
            // if the grid selection changes before the title block types arrive.
            _pendingAction = () => ShowChangeTitleblockDialog(selectedRows);
            SendRequest(new SheetEditRequest { Type = RequestType.GetTitleblockTypes }, doRefreshAfter: false);
        }

        private void ShowChangeTitleblockDialog(List<DataRow> selectedRows)
        {
            var changeDialog = new ChangeTitleblockDialog(_viewModel.TitleblockTypes)
            {
                Owner = this
            };

            if (changeDialog.ShowDialog() != true)
            {
                return;
            }

            // Ids are worked out only after the dialog is accepted; cancelling sends no request.
            var sheetIds = _viewModel.GetSheetIds(selectedRows);
            SendRequest(new SheetEditRequest
            {
                Type = RequestType.ChangeTitleblock,
                TargetSheetIds = sheetIds,
                TitleblockTypeId = changeDialog.SelectedTitleblockId
            });
        }

        private void AddParameterButton_Click(object sender, RoutedEventArgs e)
        {
            // This follows the same fetch-then-continue pattern as sheet creation, with
            // AvailableParametersLoaded running the dialog.
            _pendingAction = ShowAddParameterDialog;
            SendRequest(new SheetEditRequest { Type = RequestType.GetAvailableParameters }, doRefreshAfter: false);
        }

        private void OnAvailableParametersLoaded()
        {
            _pendingAction?.Invoke();
            _pendingAction = null;
        }

        private void ShowAddParameterDialog()
        {
            // Offers only parameters not already shown; when every available parameter is active,
            // an info message replaces the picker.
            var availableToAdd = _viewModel.AvailableParameters
                .Where(p => !_viewModel.ActiveParameterNames.Contains(p))
                .ToList();

            if (availableToAdd.Count == 0)
            {
                Msg.Notify(Lang.T("All available parameters have already been added.", "利用可能なパラメータはすべて追加済みです。"), Lang.T("Info", "情報"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var pickerDialog = new ParameterPickerDialog(availableToAdd, "Select Parameters to Add")
            {
                Owner = this
            };

            if (pickerDialog.ShowDialog() != true) return;

            var selectedParams = pickerDialog.SelectedParameters;
            if (selectedParams.Count == 0) return;

            // Add parameters to ActiveParameterNames (keep loaded parameters in table)
            foreach (var param in selectedParams)
            {
                // Keeps each name in ActiveParameterNames only once, even if it is already
                // present.
                if (!_viewModel.ActiveParameterNames.Contains(param))
                {
                    _viewModel.ActiveParameterNames.Add(param);
                }
            }

            // Asks for a full reload instead of adding columns here; the new columns appear when
            // OnDataRefreshed runs after the reload.
            SendRequest(new SheetEditRequest { Type = RequestType.LoadSheets });
        }

        private void RemoveParameterButton_Click(object sender, RoutedEventArgs e)
        {
            // Only added parameter columns can be removed; the four fixed columns are never
            // offered.
            if (_viewModel.ActiveParameterNames.Count == 0)
            {
                Msg.Notify(Lang.T("No additional parameters to remove.", "削除できる追加パラメータはありません。"), Lang.T("Info", "情報"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var pickerDialog = new ParameterPickerDialog(_viewModel.ActiveParameterNames, "Select Parameters to Remove")
            {
                Owner = this
            };

            if (pickerDialog.ShowDialog() != true) return;

            // Each picked name is removed from the view model, the local list and the grid. The
            // header is matched with or without the lock mark, as AddParameterColumn builds it. No
            // request is sent to the handler.
            foreach (var param in pickerDialog.SelectedParameters)
            {
                _viewModel.RemoveParameterColumn(param);
                _parameterColumns.Remove(param);

                var col = SheetGrid.Columns.FirstOrDefault(c => c.Header?.ToString() == param
                    || c.Header?.ToString() == param + " \uD83D\uDD12");
                if (col != null) SheetGrid.Columns.Remove(col);
            }
        }

        private void ApplyChangesButton_Click(object sender, RoutedEventArgs e)
        {
            // The view model gathers the edits from its table; the number shown in the
            // confirmation is the number of change items.
            var changes = _viewModel.CollectChanges();

            if (changes.Count == 0)
            {
                Msg.Notify(Lang.T("No changes to apply.", "変更はありません。"), Lang.T("Info", "情報"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = Msg.Show(
                Lang.T($"Apply {changes.Count} change(s) to Revit?", $"{changes.Count} 件の変更を Revit に適用しますか？"),
                Lang.T("Confirm", "確認"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            // This uses the busy state because it is not a lookup.
            SendRequest(new SheetEditRequest { Type = RequestType.ApplyChanges, Changes = changes });
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            SendRequest(new SheetEditRequest { Type = RequestType.LoadSheets });
        }

        /// <summary>
        /// When the grid was read-only, editing is enabled and the button offers to lock it again;
        /// otherwise the reverse. The status line reports the new state.
        /// </summary>
        private void ToggleReadOnlyButton_Click(object sender, RoutedEventArgs e)
        {
            bool wasReadOnly = SheetGrid.IsReadOnly;
            SheetGrid.IsReadOnly = !wasReadOnly;
            ToggleReadOnlyButton.Content = wasReadOnly ? Lang.T("LOCK EDIT", "編集を固定") : Lang.T("UNLK EDIT", "編集を解除");
            _viewModel.StatusText = wasReadOnly ? Lang.T("Editing enabled", "編集を有効にしました") : Lang.T("Editing disabled (read-only)", "編集を無効にしました（読み取り専用）");
        }

        private void SheetGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-click opens a sheet only while the grid is read-only, leaving it free for
            // cell editing in edit mode.
            if (!SheetGrid.IsReadOnly) return;

            var row = (SheetGrid.SelectedItem as DataRowView)?.Row;
            if (row == null) return;

            var sheetIds = _viewModel.GetSheetIds(new[] { row });
            // Stops before sending when no sheet id could be taken from the row.
            if (sheetIds.Count == 0) return;

            // Only opens the sheet in Revit, so the busy state and the table are left alone.
            SendRequest(new SheetEditRequest
            {
                Type = RequestType.ActivateSheet,
                TargetSheetIds = sheetIds
            }, doRefreshAfter: false);
        }

        private void ExportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops when nothing has been loaded or the table has no rows.
            if (_viewModel.SheetTable == null || _viewModel.SheetTable.Rows.Count == 0)
            {
                Msg.Notify(Lang.T("No data to export.", "エクスポートするデータがありません。"), Lang.T("Info", "情報"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The default file name carries a local timestamp down to the second, so repeated
            // exports get distinct names that sort by time.
            var dialog = new SaveFileDialog
            {
                Title = Lang.T("Export to Excel", "Excel にエクスポート"),
                Filter = Lang.T("Excel Files (*.xlsx)|*.xlsx", "Excel ファイル (*.xlsx)|*.xlsx"),
                FileName = $"SheetEdit_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                OverwritePrompt = false
            };

            if (dialog.ShowDialog() != true) return;

            // The save dialog's own overwrite prompt is switched off, so this is the only
            // overwrite check; a false result cancels the export.
            if (!Msg.ConfirmOverwrite(this, dialog.FileName)) return;

            try
            {
                // An exception from the export, the status update or opening the file lands in the
                // catch below and shows a single error message.
                ExcelHelper.ExportToExcel(_viewModel.SheetTable, dialog.FileName, _viewModel.ReadOnlyParameterNames);
                _viewModel.SetStatus(Lang.T($"Exported to {Path.GetFileName(dialog.FileName)}", $"エクスポートしました: {Path.GetFileName(dialog.FileName)}"), isError: false);

                var openResult = Msg.Show(
                    Lang.T("Do you want to open the file?", "ファイルを開きますか？"),
                    Lang.T("Open File", "ファイルを開く"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (openResult == MessageBoxResult.Yes)
                {
                    // UseShellExecute true opens the file with the program registered for .xlsx,
                    // rather than trying to run it as an executable.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName)
                    {
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                Msg.Notify(Lang.T($"Export failed: {ex.Message}", $"エクスポートに失敗しました: {ex.Message}"), Lang.T("Error", "エラー"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The helper compares the chosen file with the current table. An error or an empty result
        /// ends with a message; otherwise the preview must be accepted before one ApplyChanges
        /// request carries both the cell changes and the new sheets.
        /// </summary>
        private void ImportExcelButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = Lang.T("Import from Excel", "Excel からインポート"),
                Filter = Lang.T("Excel Files (*.xlsx)|*.xlsx", "Excel ファイル (*.xlsx)|*.xlsx")
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                var result = ExcelHelper.ImportFromExcel(dialog.FileName, _viewModel.SheetTable, _viewModel.ReadOnlyParameterNames);

                if (result.HasError)
                {
                    Msg.Notify(Lang.T($"Import failed: {result.Error}", $"インポートに失敗しました: {result.Error}"), Lang.T("Error", "エラー"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (!result.HasAnyWork)
                {
                    Msg.Notify(Lang.T("No changes to apply.", "変更はありません。"), Lang.T("Info", "情報"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var importPreviewDialog = new ImportPreviewDialog(result.Changes, result.NewSheets)
                {
                    Owner = this
                };

                if (importPreviewDialog.ShowDialog() != true) return;

                // The sheet id text is parsed as int and widened to long for ElementId. ToList
                // runs the projection at once, so a non-numeric or out-of-range id throws here,
                // reaches the catch, and no request is sent.
                var changes = result.Changes.Select(c => new SheetChangeItem
                {
                    SheetId = new Autodesk.Revit.DB.ElementId((long)int.Parse(c.SheetIdStr)),
                    ColumnKey = c.ColumnKey,
                    NewValue = c.NewValue
                }).ToList();

                SendRequest(new SheetEditRequest
                {
                    Type = RequestType.ApplyChanges,
                    Changes = changes,
                    NewSheetsFromExcel = result.NewSheets
                });
            }
            catch (Exception ex)
            {
                Msg.Notify(Lang.T($"Import failed: {ex.Message}", $"インポートに失敗しました: {ex.Message}"), Lang.T("Error", "エラー"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SelectSheetsButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the confirm path of selection mode reads the grid selection.
            var selectedRows = SheetGrid.SelectedItems.OfType<DataRowView>()
                .Select(v => v.Row)
                .ToList();

            if (selectedRows.Count == 0)
            {
                Msg.Notify(Lang.T("No sheets selected.", "シートが選択されていません。"), Lang.T("Info", "情報"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Hides rather than closes, so the window object stays alive after the ids are handed
            // to SelectionBroker.
            SelectionBroker.ConfirmSheets(_viewModel.GetSheetIds(selectedRows));
            Hide();
        }

        /// <summary>
        /// Every request passes through here. With doRefreshAfter true the view model is marked
        /// busy and shows a processing message; false is used for lookups and sheet activation.
        /// </summary>
        private void SendRequest(SheetEditRequest request, bool doRefreshAfter = true)
        {
            if (doRefreshAfter)
            {
                _viewModel.IsBusy = true;
                _viewModel.StatusText = Lang.T("Processing...", "処理中...");
            }
            // The request must be stored in the handler before the event is raised, so that the
            // handler finds this request when the event runs.
            _handler.SetRequest(request);
            SafeEvent.RaiseQueued(_externalEvent);
        }
    }
}
