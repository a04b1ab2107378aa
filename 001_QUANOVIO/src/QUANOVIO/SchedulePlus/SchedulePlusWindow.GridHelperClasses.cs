/*
 * These nested helper classes each capture a few values, usually with a reference to the owning
 * SchedulePlusWindow, and expose one method. That method is used as a dispatcher callback, LINQ
 * predicate, event handler or Revit API callback. Several report the outcome of
 * applyToRevitHandler or applyToLinkedHandler: they push failed cells back through AddCellValues,
 * set the status message, adjust the window's dirty flags, and may show a name prompt. Others
 * filter category and parameter lists, record column widths and sort state, build a small modal
 * width dialog, copy one cell's value down selected rows, and match cells or rows. Shared state
 * stays on the window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using Color = System.Windows.Media.Color;
using TextBox = System.Windows.Controls.TextBox;
using Strings = global::Resources.Strings;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        private sealed partial class GridContext
        {
            /// <summary>
            /// Schedules ReloadSource only when four checks pass: the select-all box exists and is
            /// unchecked, the grid is bound to a DataView over its own table, and the grid belongs
            /// to the tab that is selected. Any exception is caught and ignored, so the handler
            /// never throws back into WPF.
            /// </summary>
            internal void OnSelectionChanged(object sender, EventArgs e)
            {
                try
                {
                    // GetValueOrDefault treats an indeterminate (null) check state as unchecked,
                    // so reload can still proceed in that state.
                    if (Owner.SelectAllCheckBox == null || Owner.SelectAllCheckBox.IsChecked.GetValueOrDefault())
                    {
                        return;
                    }
                    DataView view = DataGrid.ItemsSource as DataView;
                    // Any grid other than MainGrid is paired with mtoTable.
                    DataTable table = DataGrid == Owner.MainGrid ? Owner.scheduleTable : Owner.mtoTable;
                    // A grid bound to something other than a DataView, or to a view over another
                    // table, is left alone.
                    if (view == null || table == null || view.Table != table)
                    {
                        return;
                    }
                    bool isMainGrid = DataGrid == Owner.MainGrid;
                    bool isMainTab = Owner.tabControl != null && Owner.tabControl.SelectedIndex == 0;
                    // Example: with a MainGrid event while tab 1 is selected, the test is true !=
                    // false, so a selection change on the grid of the inactive tab triggers no
                    // reload.
                    if (isMainGrid != isMainTab)
                    {
                        return;
                    }
                    // BeginInvoke at Background priority returns immediately, and ReloadSource
                    // runs later, after the current selection change has finished.
                    Owner.Dispatcher.BeginInvoke(new Action(Owner.ReloadSource), DispatcherPriority.Background);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Completion callback for a write through applyToRevitHandler, with the sheet name
        /// captured for messages and the name prompt.
        /// </summary>
        private sealed class StatusPoster
        {
            public string SheetName;
            public SchedulePlusWindow Window;

            /// <summary>
            /// isDeliveryActive is cleared first, and failed cells are restored before any message.
            /// The method then splits on LastWritten: with zero written it may mark the current tab
            /// saved and only notifies; otherwise it updates flags and shows the name prompt.
            /// </summary>
            internal void Complete()
            {
                Window.isDeliveryActive = false;
                Window.AddCellValues(Window.applyToRevitHandler.FailedCells);
                Window.SetMessage(Strings.afU() + SheetName);
                if (Window.applyToRevitHandler.LastWritten == 0)
                {
                    // The current tab counts as saved only when nothing is pending and no ids
                    // remain selected. Tab 0 clears IsDirty and any other tab clears
                    // hasExistingMtoData; in every other case both flags stay as they were.
                    if (Window.applyToRevitHandler.LastPending == 0 && Window.selectedIds.Count == 0)
                    {
                        if (Window.tabControl.SelectedIndex == 0)
                        {
                            Window.IsDirty = false;
                        }
                        else
                        {
                            Window.hasExistingMtoData = false;
                        }
                        Window.UpdateUnsavedMarker();
                    }
                    // The early return means the name prompt and selection capture below run only
                    // when at least one value was written.
                    Msg.Notify(Window, SheetName, Strings.aXk());
                    return;
                }
                // Example: LastWritten 5 with LastPending 0 clears both flags and recaptures
                // selections. LastWritten 5 with LastPending 2 keeps both flags but still clears
                // selectedIds and shows the prompt.
                bool hasPending = Window.applyToRevitHandler.LastPending > 0;
                if (!hasPending)
                {
                    Window.IsDirty = false;
                    Window.hasExistingMtoData = false;
                }
                Window.selectedIds.Clear();
                Window.UpdateUnsavedMarker();
                Window.ShowNamePrompt(SheetName);
                if (!hasPending)
                {
                    // CaptureGridSelections runs after ShowNamePrompt, and only for a write that
                    // left nothing pending.
                    Window.CaptureGridSelections();
                }
            }
        }

        private sealed class NoticePoster
        {
            public string FileName;
            public SchedulePlusWindow Window;

            /// <summary>
            /// Shares Complete's opening steps but ends in an error box. IsDirty,
            /// hasExistingMtoData and selectedIds are not touched, so the unsaved state stays
            /// intact after a failure.
            /// </summary>
            internal void ReportFailure()
            {
                Window.isDeliveryActive = false;
                Window.AddCellValues(Window.applyToRevitHandler.FailedCells);
                Window.SetMessage(Strings.aPG() + FileName);
                Msg.Notify(FileName, Lang.T(Strings.cdh(), Strings.cdI()), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private sealed class SummaryReporter
        {
            public int FailedCount;
            public int SkippedCount;
            public SchedulePlusWindow Window;

            internal void ReportSummary()
            {
                // FailedCount is formatted with the Strings.zJ() format string, while SkippedCount
                // below uses default formatting. Both message variants are handed to Lang.T.
                string message = Lang.T(
                    Strings.afU() + FailedCount.ToString(Strings.zJ()) + Strings.cdi(),
                    Strings.afU() + FailedCount.ToString(Strings.zJ()) + Strings.cdJ());
                // The skipped clause is appended only for a positive count, so zero skips add
                // nothing.
                if (SkippedCount > 0)
                {
                    message += Lang.T(
                        Strings.cdj() + SkippedCount + Strings.BjV(),
                        Strings.HG() + SkippedCount + Strings.cdK());
                }
                Window.SetMessage(message);
            }
        }

        private sealed class StatusReporter
        {
            public string Message;
            public SchedulePlusWindow Window;

            internal void ShowStatus()
            {
                // The captured Message is appended after the localized prefix.
                Window.SetMessage(Lang.T(Strings.cdk(), Strings.cdL()) + Message);
            }
        }

        private sealed class ItemLoader
        {
            public List<string> Items;
            public SchedulePlusWindow Window;

            internal void LoadItems()
            {
                Window.AddParameterNames(Items);
            }
        }

        private sealed class FileOpener
        {
            public string Text;
            public string FileName;
            public SchedulePlusWindow Window;

            internal void OpenFile()
            {
                // Forwards the captured text and file name unchanged to OnViewsCreated.
                Window.OnViewsCreated(Text, FileName);
            }

            internal void ProcessFile()
            {
                // A non-null FileName takes this branch: a fixed status message and notification,
                // with no parsing of Text.
                if (FileName != null)
                {
                    Window.SetMessage(Lang.T(Strings.cdl(), Strings.cdM()));
                    Msg.Notify(Window, FileName, Lang.T(Strings.Boo(), Strings.BoP()));
                    return;
                }
                // A null Text falls back to Strings.p(). Splitting on '\n' alone leaves a trailing
                // '\r' on lines from CRLF text, which the cached prefix predicates receive as is.
                string[] lines = (Text ?? Strings.p()).Split('\n');
                int createdCount = lines.Count(DelegateCache2.Instance.StartsWithReservedPrefixA);
                int warningCount = lines.Count(DelegateCache2.Instance.StartsWithReservedPrefixB);
                string message;
                // Example: createdCount 0 or 1 gives the fixed message, while 3 gives the variant
                // with 3 embedded between the two string parts.
                if (createdCount <= 1)
                {
                    message = Lang.T(Strings.cdm(), Strings.cdN());
                }
                else
                {
                    message = Lang.T(
                        Strings.cdn() + createdCount + Strings.cdO(),
                        Strings.cdo() + createdCount + Strings.cdP());
                }
                if (warningCount > 0)
                {
                    message += Lang.T(
                        Strings.cdp() + warningCount + Strings.cdQ(),
                        Strings.cdq() + warningCount + Strings.cdR());
                }
                // The status bar gets the full composed message, while the notification shows only
                // ExtractRelevantLines(Text).
                message += BuildResultMessage(Text);
                Window.SetMessage(message);
                Msg.Notify(Window, ExtractRelevantLines(Text), Lang.T(Strings.cdr(), Strings.cdS()));
            }
        }

        private sealed class ExportFinisher
        {
            public string PromptName;
            public SchedulePlusWindow Window;

            internal void FinishExport()
            {
                // AddCellValues restores failed cells and returns a count that is treated as
                // invalid cells.
                int invalidCells = Window.AddCellValues(Window.applyToLinkedHandler.FailedCells);
                // Any one of the four counts being positive marks the export as having issues.
                bool hasIssues = Window.applyToLinkedHandler.LastFailed > 0
                    || Window.applyToLinkedHandler.LastUnsaved > 0
                    || Window.applyToLinkedHandler.LastSkipped > 0
                    || invalidCells > 0;
                string message;
                // Example: LastFailed 0 with LastSkipped 2 picks the issues variant, and all four
                // counts at zero pick the plain success text. LastFailed 3 shows 3 whatever the
                // other counts are.
                if (Window.applyToLinkedHandler.LastFailed <= 0)
                {
                    message = hasIssues
                        ? Lang.T(Strings.cdt(), Strings.cdU())
                        : Lang.T(Strings.cds(), Strings.cdT());
                }
                else
                {
                    message = Lang.T(
                        Strings.cdu() + Window.applyToLinkedHandler.LastFailed + Strings.cdV(),
                        Strings.cdv() + Window.applyToLinkedHandler.LastFailed + Strings.cdW());
                }
                Window.SetMessage(message);
                // Only a run with no issues clears IsDirty. Unlike StatusPoster, this never
                // touches hasExistingMtoData.
                if (!hasIssues)
                {
                    Window.IsDirty = false;
                }
                Window.UpdateUnsavedMarker();
                // Setting OverrideCursor to null removes any application-wide cursor override, so
                // the normal cursor returns before the prompt appears.
                Mouse.OverrideCursor = null;
                Window.ShowNamePrompt(PromptName);
                if (!hasIssues)
                {
                    Window.CaptureGridSelections();
                }
            }
        }

        private sealed class ErrorReporter
        {
            public string FileName;
            public SchedulePlusWindow Window;

            internal void ReportError()
            {
                // Restores failed cells and the cursor and shows an error. It leaves
                // isDeliveryActive and the dirty flags unchanged.
                Window.AddCellValues(Window.applyToLinkedHandler.FailedCells);
                Window.SetMessage(Lang.T(Strings.cdw(), Strings.cdX()));
                Mouse.OverrideCursor = null;
                Msg.Notify(FileName, Lang.T(Strings.cdx(), Strings.cdY()), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private sealed class MessageWriter
        {
            public string Message;
            public SchedulePlusWindow Window;

            internal void ShowMessage()
            {
                Window.SetMessage(Message);
            }
        }

        /// <summary>
        /// Builds list items whose IsSelected comes from membership in one of two sets. A null set
        /// throws when either factory runs.
        /// </summary>
        private sealed class CategoryCollectionState
        {
            public HashSet<string> SelectedCategories;
            public HashSet<string> AllCategories;

            internal CategoryItem CreateSelectedItem(string name)
            {
                return new CategoryItem { Name = name, IsSelected = SelectedCategories.Contains(name) };
            }

            internal CategoryItem CreateItem(string name)
            {
                return new CategoryItem { Name = name, IsSelected = AllCategories.Contains(name) };
            }
        }

        private sealed class CategoryNameFilter
        {
            public string Filter;

            internal bool MatchesCategory(CategoryItem item)
            {
                // OrdinalIgnoreCase substring test: "wal" matches "Walls". An empty Filter matches
                // every item because IndexOf returns 0, while a null Filter or null Name throws.
                return item.Name.IndexOf(Filter, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class BuiltInCategoryResolver
        {
            public Document Document;

            internal BuiltInCategory? GetBuiltInCategory(CategoryItem item)
            {
                // Resolves the item's name against the captured Document through
                // FindBuiltInCategory.
                return FindBuiltInCategory(Document, item.Name);
            }
        }

        private sealed class ParameterNameFilter
        {
            public string Filter;

            internal bool MatchesParameter(ParameterItem item)
            {
                // Same case-insensitive substring rule as the category filter. An empty Filter
                // keeps all parameters.
                return item.Name.IndexOf(Filter, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class CategoryFilterState
        {
            public string Filter;

            internal bool MatchesCategoryName(CategoryItem item)
            {
                // Same matching rule as CategoryNameFilter.MatchesCategory.
                return item.Name.IndexOf(Filter, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class ParameterNameMatcher
        {
            public string Filter;

            internal bool MatchesParameterName(ParameterItem item)
            {
                // Same matching rule as ParameterNameFilter.MatchesParameter.
                return item.Name.IndexOf(Filter, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private sealed class ItemsApplier
        {
            public SchedulePlusWindow Window;
            public List<string> Items;

            internal void ReloadItems()
            {
                // Forwards the captured list to GetMatchingViewNames.
                Window.GetMatchingViewNames(Items);
            }
        }

        private sealed class FlaggedItemsApplier
        {
            public SchedulePlusWindow Window;
            public List<string> Items;
            public List<string> Values;

            internal void ApplyItems()
            {
                // discardNextPreload is set before BuildSchedule starts, so any code that reads
                // the flag during or after the build sees true.
                Window.discardNextPreload = true;
                Window.BuildSchedule(Items, Values);
            }
        }

        private sealed class FlaggedValuesApplier
        {
            public SchedulePlusWindow Window;
            public List<string> Items;
            public List<string> Values;

            internal void ApplyValues()
            {
                // Same ordering as ApplyItems, but for the material table.
                Window.discardNextPreload = true;
                Window.BuildMaterialTable(Items, Values);
            }
        }

        private sealed class SummaryContext
        {
            public DataTable Table;

            internal bool HasColumn(string name)
            {
                // A null table reports false instead of throwing.
                return Table != null && Table.Columns.Contains(name);
            }
        }

        private sealed class ParameterNameComparer
        {
            public string ColumnName;

            internal bool MatchesName(ParameterItem item)
            {
                // Exact, case-sensitive comparison. A null item never matches.
                return item != null && item.Name == ColumnName;
            }
        }

        private sealed class ColumnWidthState
        {
            public SchedulePlusWindow Window;
            public string ColumnKey;

            internal void OnColumnWidthChanged(object sender, EventArgs e)
            {
                // Width changes made while the window applies stored widths are ignored, so they
                // are not recorded back into ColumnWidths.
                if (Window.IsApplyingWidth)
                {
                    return;
                }
                DataGridColumn column = sender as DataGridColumn;
                if (column == null)
                {
                    return;
                }
                // Absolute widths use the declared value, and auto or star widths use ActualWidth.
                // Only positive, non-NaN results are stored: a star column with ActualWidth 0
                // before layout overwrites nothing.
                double width = column.Width.IsAbsolute ? column.Width.Value : column.ActualWidth;
                if (width > 0d && !double.IsNaN(width))
                {
                    Window.ColumnWidths[ColumnKey] = width;
                }
            }
        }

        private sealed class SortColumnState
        {
            public DataGrid Grid;
            public SchedulePlusWindow Window;
            public Tuple<string, bool> SortKey;

            internal void ClearSort()
            {
                // SecondaryGrid clears its own sort state, and any other grid clears
                // MainSortState.
                if (Grid == Window.SecondaryGrid)
                {
                    Window.SecondarySortState = null;
                    return;
                }
                Window.MainSortState = null;
            }

            internal bool MatchesSortColumn(DataGridColumn column)
            {
                // The key is SortMemberPath, falling back to the header text when that is empty. A
                // column with neither yields null, which matches only a null Item1; a null SortKey
                // throws.
                string key = string.IsNullOrEmpty(column.SortMemberPath) ? column.Header?.ToString() : column.SortMemberPath;
                return key == SortKey.Item1;
            }
        }

        private sealed class ColumnWidthDialogOpener
        {
            public DataGridColumn Column;
            public SchedulePlusWindow Window;

            internal void OnAutoWidthClick(object sender, RoutedEventArgs e)
            {
                string header = Column.Header?.ToString() ?? Strings.p();
                // The header is compared against resource strings to pick a fixed width, with 110
                // for any other header. Example: a header equal to Strings.axq() gets 75.
                double width = header == Strings.acq() ? 120
                    : header == Strings.axp() ? 135
                    : header == Strings.aNr() ? 100
                    : header == Strings.axQ() || header == Strings.axq() || header == Strings.axR() ? 75
                    : 110;
                Column.Width = new DataGridLength(width);
            }

            internal void OnCustomWidthClick(object sender, RoutedEventArgs e)
            {
                // WidthDialog keeps the controls so its handlers can reach them, and Owner links
                // back to this opener so OnOkClick can set Column.Width.
                WidthDialog dialog = new WidthDialog { Owner = this };
                dialog.Dialog = new System.Windows.Window
                {
                    Title = Lang.T(Strings.cdy(), Strings.cdZ()),
                    Width = 260d,
                    Height = 130d,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = new SolidColorBrush(Color.FromRgb(38, 50, 56))
                };
                // Owning the dialog by the main window makes CenterOwner centre it there and keeps
                // it above that window.
                dialog.Dialog.Owner = Window;

                StackPanel panel = new StackPanel { Margin = new Thickness(14d) };
                // Column.ActualWidth is formatted with the Strings.aqy() format string for both
                // the label and the initial input text.
                string currentWidth = Column.ActualWidth.ToString(Strings.aqy());
                TextBlock label = new TextBlock
                {
                    Text = Lang.T(
                        Strings.cdz() + currentWidth + Strings.cEA(),
                        Strings.cEa() + currentWidth + Strings.cEA()),
                    Foreground = new SolidColorBrush(Color.FromRgb(176, 190, 197)),
                    FontSize = 12d,
                    Margin = new Thickness(0d, 0d, 0d, 8d)
                };

                dialog.WidthInput = new TextBox
                {
                    Text = Column.ActualWidth.ToString(Strings.aqy()),
                    Height = 28d,
                    Padding = new Thickness(6d, 0d, 6d, 0d),
                    FontSize = 13d,
                    Background = new SolidColorBrush(Color.FromRgb(55, 71, 79)),
                    Foreground = new SolidColorBrush(Color.FromRgb(236, 239, 241)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(96, 125, 139)),
                    CaretBrush = new SolidColorBrush(Colors.White),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0d, 0d, 0d, 10d)
                };
                // Selecting all of the text means typing replaces the current width.
                dialog.WidthInput.SelectAll();

                dialog.OkButton = new Button
                {
                    Content = Lang.T(Strings.sq(), Strings.sR()),
                    Height = 30d,
                    Background = new SolidColorBrush(Color.FromRgb(21, 101, 192)),
                    Foreground = new SolidColorBrush(Colors.White),
                    BorderThickness = new Thickness(0d),
                    FontSize = 12d,
                    FontWeight = FontWeights.Bold,
                    Cursor = Cursors.Hand
                };
                dialog.OkButton.Click += dialog.OnOkClick;
                // Enter in the text box is routed through the same validation as the OK button.
                dialog.WidthInput.KeyDown += dialog.OnInputKeyDown;

                panel.Children.Add(label);
                panel.Children.Add(dialog.WidthInput);
                panel.Children.Add(dialog.OkButton);
                dialog.Dialog.Content = panel;
                // ShowDialog blocks until OnOkClick closes the window or the user dismisses it.
                dialog.Dialog.ShowDialog();
            }
        }

        private sealed class WidthDialog
        {
            public TextBox WidthInput;
            public System.Windows.Window Dialog;
            public Button OkButton;
            public ColumnWidthDialogOpener Owner;

            internal void OnOkClick(object sender, RoutedEventArgs e)
            {
                double width;
                // TryParse uses the current culture, and the accepted range is 20 to 2000
                // inclusive. Example: "250" applies and closes, while "15" or text that does not
                // parse turns the border OrangeRed and leaves the dialog open.
                if (double.TryParse(WidthInput.Text, out width) && width >= 20d && width <= 2000d)
                {
                    Owner.Column.Width = new DataGridLength(width);
                    Dialog.Close();
                    return;
                }
                WidthInput.BorderBrush = new SolidColorBrush(Colors.OrangeRed);
            }

            internal void OnInputKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Enter)
                {
                    // Raising ClickEvent runs OnOkClick, so Enter and clicking OK behave
                    // identically.
                    OkButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
            }
        }

        private sealed class BeginEditState
        {
            public DataGridBeginningEditEventArgs EditArgs;
            public SchedulePlusWindow Window;

            internal bool MatchesEditingCell(DataGridCellInfo cell)
            {
                // A match needs the same column and an equal item. A null Row compares the cell's
                // item with null.
                if (cell.Column == EditArgs.Column)
                {
                    return object.Equals(cell.Item, EditArgs.Row?.Item);
                }
                return false;
            }
        }

        private sealed class SelectionEditState
        {
            public List<DataGridCellInfo> Cells;
            public BeginEditState Matcher;

            internal void RestoreSelection()
            {
                // MainGrid's selection is cleared, and then each captured cell is added back in
                // order. Any exception is caught and ignored, which can leave only part of the
                // selection restored.
                try
                {
                    Matcher.Window.MainGrid.SelectedCells.Clear();
                    foreach (DataGridCellInfo cell in Cells)
                    {
                        Matcher.Window.MainGrid.SelectedCells.Add(cell);
                    }
                }
                catch
                {
                }
            }
        }

        private sealed class ColumnValuePropagator
        {
            public DataGridColumn Column;
            public DataRowView SourceRow;
            public string ColumnName;
            public List<DataRowView> Rows;
            public SchedulePlusWindow Window;
            public DataGrid Grid;

            internal bool IsDataRowCell(DataGridCellInfo cell)
            {
                // True only for cells in the captured column whose item is a DataRowView.
                return cell.Column == Column && cell.Item is DataRowView;
            }

            internal bool IsDataRowCellInColumn(DataGridCellInfo cell)
            {
                return cell.Column == Column && cell.Item is DataRowView;
            }

            /// <summary>
            /// Copies SourceRow's value in ColumnName to every other row in Rows. It then selects
            /// that column's cells on all of Rows, including rows left unchanged.
            /// </summary>
            internal void PropagateValue()
            {
                string value = SourceRow[ColumnName]?.ToString() ?? string.Empty;
                // When the source value equals Strings.SH(), nothing is copied and the selection
                // is not reset either.
                if (value == Strings.SH())
                {
                    return;
                }
                int changed = 0;
                foreach (DataRowView row in Rows)
                {
                    if (row == SourceRow)
                    {
                        continue;
                    }
                    // A row whose Strings.aww() cell is true is skipped unless LinkEditEnabled is
                    // set. DBNull or a non-bool value reads as false through the as-cast, so that
                    // row stays editable.
                    if ((row[Strings.aww()] as bool?).GetValueOrDefault() && !Window.LinkEditEnabled)
                    {
                        continue;
                    }
                    // Rows that already hold Strings.SH() are kept, as are rows already holding
                    // the value, which keeps changed an exact count of writes.
                    if (row[ColumnName]?.ToString() == Strings.SH())
                    {
                        continue;
                    }
                    if (row[ColumnName]?.ToString() == value)
                    {
                        continue;
                    }
                    row[ColumnName] = value;
                    changed++;
                }
                if (changed > 0)
                {
                    Window.IsDirty = true;
                    Window.UpdateUnsavedMarker();
                    // The count shown is changed + 1 to include the source row. Example: five
                    // rows, one of which already matches, give changed 3 and a message showing 4.
                    Window.SetMessage(Lang.T(
                        Strings.cEB() + (changed + 1) + Strings.cEb() + value + Strings.cEC(),
                        Strings.cEc() + value + Strings.cED() + (changed + 1) + Strings.cEd()));
                }
                try
                {
                    // Reselecting the column cells on every row in Rows shows the whole propagated
                    // range. Any selection failure is caught and ignored.
                    Grid.SelectedCells.Clear();
                    foreach (DataRowView row in Rows)
                    {
                        Grid.SelectedCells.Add(new DataGridCellInfo(row, Column));
                    }
                }
                catch
                {
                }
            }
        }

        private sealed class CellValueReader
        {
            public string ColumnName;

            internal CellValue ReadKey(DataRow row)
            {
                // Converts the raw cell value through ToSortKey, so row ordering uses CellValue
                // keys.
                return ToSortKey(row[ColumnName]);
            }
        }

        private sealed class CellMatcher
        {
            public DataGridCellInfo Cell;

            internal bool MatchesCell(DataGridCellInfo cell)
            {
                // Same column and an equal item, the same rule as BeginEditState uses.
                return cell.Column == Cell.Column && object.Equals(cell.Item, Cell.Item);
            }
        }

        private sealed class RowMatchContext
        {
            public DataRowView Row;

            internal bool MatchesRow(DuplicateGroup group)
            {
                // Compares the underlying DataRow references, not the view wrappers.
                return group.Row == Row.Row;
            }
        }

        private sealed class RevitPostContext
        {
            public List<KeyValuePair<long, long>> Pairs;
            public SchedulePlusWindow Window;

            /// <summary>
            /// Called with a UIApplication and resolves the captured id pairs through FindByKeys,
            /// whose string result is kept as an error message. An exception's Message is used
            /// instead. The result is then posted to the window's dispatcher, and a failure to post
            /// is ignored.
            /// </summary>
            internal void ExecuteUpdate(UIApplication app)
            {
                UpdateResultReporter reporter = new UpdateResultReporter { Parent = this, Error = null };
                try
                {
                    reporter.Error = global::App.Geometry.SceneManager.FindByKeys(app, Pairs);
                }
                catch (Exception ex)
                {
                    reporter.Error = ex.Message;
                }
                try
                {
                    // ShowResult runs later on the window's dispatcher thread, because SetMessage
                    // updates WPF state.
                    Window.Dispatcher.BeginInvoke(new Action(reporter.ShowResult));
                }
                catch
                {
                }
            }
        }

        private sealed class RowViewMatcher
        {
            public DataRowView Row;

            internal bool MatchesRowView(DuplicateGroup group)
            {
                // Same DataRow reference comparison as RowMatchContext.MatchesRow.
                return group.Row == Row.Row;
            }
        }

        private sealed class UpdateResultReporter
        {
            public string Error;
            public RevitPostContext Parent;

            internal void ShowResult()
            {
                SchedulePlusWindow window = Parent.Window;
                string message = Error;
                // A null Error is read as success, and the message reports how many pairs were
                // sent, formatted with Strings.zJ(). Any non-null Error is shown verbatim.
                if (message == null)
                {
                    string count = Parent.Pairs.Count.ToString(Strings.zJ());
                    message = Lang.T(
                        Strings.BjX() + count + Strings.CMJ(),
                        Strings.cEE() + count + Strings.cEe());
                }
                window.SetMessage(message);
            }
        }

        private sealed class GridCopyContext
        {
            public DataGrid Grid;

            internal int GetRowIndex(DataGridCellInfo cell)
            {
                // Returns the item's position in Grid.Items, or -1 when the item is not in that
                // collection.
                return Grid.Items.IndexOf(cell.Item);
            }
        }
    }
}
