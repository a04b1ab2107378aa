/*
 * Shows per-category count, length, area and volume totals that a Revit external event handler
 * computes, lets the user tick detail rows in or out of the sums, and exports the table to CSV.
 * Refresh raises the queued external event, and the handler later calls OnComputed, which hops to
 * the UI thread and rebuilds the grid rows plus two lookups keyed by category name. Each change to
 * a detail row's IsChecked recomputes that category's subtotal row and the grand totals. The
 * suppressSubtotalUpdate flag turns both recalculations off during bulk changes, and a single
 * UpdateAllSubtotals call runs once they finish. Export walks the same rows and works out its own
 * grand total.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.UI;
using App.Failures;
using QUANOVIO.Shared;

namespace QUANOVIO.MassSum
{
    public partial class MassSumWindow : Window
    {
        /// <summary>
        /// Grid item source holding both subtotal and detail rows, in the order the handler
        /// returned them.
        /// </summary>
        private readonly ObservableCollection<SumRow> rows = [];

        /// <summary>
        /// Subtotal 控件按分類名索引方便匯流更新
        /// </summary>
        private readonly Dictionary<string, SumRow> subtotalByCategory = [];

        /// <summary>
        /// 每個分類對應的明細 row，subtotal 重算用
        /// </summary>
        private readonly Dictionary<string, List<SumRow>> detailRowsByCategory = [];

        private readonly ExternalEvent evt;
        private readonly MassSumHandler handler;
        /// <summary>
        /// While true, UpdateSubtotal and UpdateGrandTotals return at once, so a bulk change does
        /// not recompute once per row; whoever sets it must clear it and then call
        /// UpdateAllSubtotals.
        /// </summary>
        private bool suppressSubtotalUpdate;
        /// <summary>
        /// Unit labels appended to displayed totals and CSV headers; only a successful compute
        /// replaces them, so a failed one leaves the previous units.
        /// </summary>
        private UnitInfo currentUnits = new UnitInfo();

        public MassSumWindow(ExternalEvent evt, MassSumHandler handler)
        {
            InitializeComponent();
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
            FontScaler.Attach(this);
            TypeAhead.Attach(this);
            this.handler = handler;
            // The handler reports through these callbacks rather than touching the window, and
            // each callback marshals onto the UI thread itself with Dispatcher.Invoke.
            this.handler.OnComputed = OnComputed;
            this.handler.OnRequestHide = RequestHide;
            this.handler.OnRequestShow = RequestShow;
            this.evt = evt;
            // Bound once; later Clear and Add on the ObservableCollection refresh the grid without
            // rebinding.
            rowsGrid.ItemsSource = rows;
        }

        private void Refresh_Click(object s, RoutedEventArgs e)
        {
            // The busy status goes up first because the queued event runs later, when Revit calls
            // the handler, and OnComputed replaces this text.
            SetStatus(Lang.T("正在統計...", "Statistics..."), StatusKind.Busy);
            SafeEvent.RaiseQueued(evt);
        }

        private void OnComputed(List<SumRow> computed, UnitInfo units, string message)
        {
            Dispatcher.Invoke(() =>
            {
                // Old rows are unsubscribed before clearing, so a later change on a discarded row
                // cannot reach OnRowPropertyChanged.
                foreach (SumRow r in rows) r.PropertyChanged -= OnRowPropertyChanged;
                rows.Clear();
                subtotalByCategory.Clear();
                detailRowsByCategory.Clear();

                // A non-null message means the computation failed: the table stays empty, totals
                // read N/A and currentUnits keeps its old value.
                if (message != null)
                {
                    SetStatus(message, StatusKind.Warning);
                    ClearSubtotalStatus();
                    return;
                }

                currentUnits = units ?? new UnitInfo();
                suppressSubtotalUpdate = true;

                foreach (SumRow row in computed)
                {
                    rows.Add(row);
                    if (row.IsSubtotal)
                    {
                        // Subtotal rows are neither ticked nor subscribed; a second subtotal with
                        // the same category name replaces the first in the lookup.
                        subtotalByCategory[row.CategoryName] = row;
                        continue;
                    }

                    // The tick is set before subscribing, so this initial check does not call
                    // OnRowPropertyChanged.
                    row.IsChecked = true;
                    row.PropertyChanged += OnRowPropertyChanged;

                    // A detail row whose category has no subtotal row is still grouped here and
                    // counted in the grand totals, but UpdateSubtotal never sums it.
                    if (!detailRowsByCategory.TryGetValue(row.CategoryName, out List<SumRow> detailRows))
                    {
                        detailRows = new List<SumRow>();
                        detailRowsByCategory[row.CategoryName] = detailRows;
                    }
                    detailRows.Add(row);
                }

                suppressSubtotalUpdate = false;
                // Matches the fresh state where every detail row is ticked; setting IsChecked in
                // code does not raise Click, so ChkAll_Click does not run.
                selectAllCheckBox.IsChecked = true;
                UpdateAllSubtotals();
                // The reported number is the count of subtotal rows, not of distinct detail
                // categories.
                SetStatus(Lang.T(
                    $"統計完成，共 {subtotalByCategory.Count} 類元素",
                    $"Done — {subtotalByCategory.Count} categories"), StatusKind.Success);
            });
        }

        private void OnRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only tick changes matter, and only the sender's category is recomputed before the
            // grand totals.
            if (e.PropertyName != nameof(SumRow.IsChecked)) return;
            if (sender is SumRow row) UpdateSubtotal(row.CategoryName);
            UpdateGrandTotals();
        }

        private void UpdateSubtotal(string category)
        {
            if (suppressSubtotalUpdate) return;
            if (string.IsNullOrEmpty(category)) return;
            if (!subtotalByCategory.TryGetValue(category, out SumRow subtotal)) return;
            if (!detailRowsByCategory.TryGetValue(category, out List<SumRow> details)) return;

            // Example: checked details with lengths 2.5 and 1.5 and an unchecked one with 4 give
            // LengthDisplay 4, shown with Config.NumFormat and the length unit.
            double sumLength = 0, sumArea = 0, sumVolume = 0;
            int sumCount = 0;
            bool anyLength = false, anyArea = false, anyVolume = false;

            foreach (SumRow d in details)
            {
                if (!d.IsChecked) continue;
                sumCount += d.Count;
                // The Any flags decide between a number and Lang.NA: if no checked row has an
                // area, AreaText is N/A while AreaDisplay is 0.
                if (d.HasLength) { sumLength += d.LengthDisplay; anyLength = true; }
                if (d.HasArea) { sumArea += d.AreaDisplay; anyArea = true; }
                if (d.HasVolume) { sumVolume += d.VolumeDisplay; anyVolume = true; }
            }

            subtotal.Count = sumCount;
            subtotal.LengthDisplay = sumLength;
            subtotal.AreaDisplay = sumArea;
            subtotal.VolumeDisplay = sumVolume;
            subtotal.CountText = sumCount.ToString();
            subtotal.LengthText = anyLength ? $"{sumLength.ToString(Config.NumFormat)} {currentUnits.Length}" : Lang.NA;
            subtotal.AreaText = anyArea ? $"{sumArea.ToString(Config.NumFormat)} {currentUnits.Area}" : Lang.NA;
            subtotal.VolumeText = anyVolume ? $"{sumVolume.ToString(Config.NumFormat)} {currentUnits.Volume}" : Lang.NA;
        }

        /// <summary>
        /// subtotal重算
        /// </summary>
        private void UpdateAllSubtotals()
        {
            // UpdateSubtotal changes only row values, never the dictionary, so enumerating its
            // keys here does not break.
            foreach (string category in subtotalByCategory.Keys) UpdateSubtotal(category);
            UpdateGrandTotals();
        }

        private void UpdateGrandTotals()
        {
            if (suppressSubtotalUpdate) return;

            double gl = 0, ga = 0, gv = 0;
            bool gotL = false, gotA = false, gotV = false;

            // Sums detail rows directly rather than subtotals, so ticked rows whose category has
            // no subtotal still count; no grand count is shown.
            foreach (SumRow r in rows)
            {
                if (r.IsSubtotal) continue;
                if (!r.IsChecked) continue;
                if (r.HasLength) { gl += r.LengthDisplay; gotL = true; }
                if (r.HasArea) { ga += r.AreaDisplay; gotA = true; }
                if (r.HasVolume) { gv += r.VolumeDisplay; gotV = true; }
            }

            totalLengthText.Text = gotL ? $"{gl.ToString(Config.NumFormat)} {currentUnits.Length}" : Lang.NA;
            totalAreaText.Text = gotA ? $"{ga.ToString(Config.NumFormat)} {currentUnits.Area}" : Lang.NA;
            totalVolumeText.Text = gotV ? $"{gv.ToString(Config.NumFormat)} {currentUnits.Volume}" : Lang.NA;
        }

        private void ClearSubtotalStatus()
        {
            totalLengthText.Text = totalAreaText.Text = totalVolumeText.Text = Lang.NA;
        }

        private void ChkAll_Click(object s, RoutedEventArgs e)
        {
            bool v = selectAllCheckBox.IsChecked == true;
            suppressSubtotalUpdate = true;

            // Each IsChecked change still fires OnRowPropertyChanged, but the flag makes those
            // calls return early until the single recompute below.
            foreach (SumRow r in rows)
            {
                if (r.IsSubtotal) continue;
                r.IsChecked = v;
            }

            suppressSubtotalUpdate = false;
            UpdateAllSubtotals();
        }

        /// <summary>
        /// 匯出csv
        /// </summary>
        private void Export_Click(object s, RoutedEventArgs e)
        {
            if (rows.Count == 0)
            {
                SetStatus(Lang.T("表格為空，請先統計", "Table empty, run Statistics first"), StatusKind.Warning);
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Lang.T("CSV (逗號分隔)|*.csv", "CSV comma separated|*.csv"),
                FileName = $"{Config.Prefix}{System.DateTime.Now.ToString(Config.DateFormat)}{Config.Suffix}",
            };
            // The dialog's own overwrite prompt is off because Msg.ConfirmOverwrite asks instead.
            dlg.OverwritePrompt = false;
            if (dlg.ShowDialog() != true) return;
            if (!Msg.ConfirmOverwrite(this, dlg.FileName)) return;

            try
            {
                // Invariant culture keeps '.' as the decimal separator whatever the user's locale.
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                var rows_out = new List<string[]>();
                double gl = 0, ga = 0, gv = 0;

                foreach (SumRow r in rows)
                {
                    // The state column is empty for subtotal rows and Yes or No for detail rows,
                    // so unticked rows are exported too.
                    rows_out.Add([
                        r.IsSubtotal ? Config.Empty : (r.IsChecked ? Config.Yes : Config.No),
                        r.CategoryName ?? Config.Empty,
                        r.TypeName ?? Config.Empty,
                        r.Count.ToString(ci),
                        r.HasLength ? r.LengthDisplay.ToString(Config.NumFormat, ci) : Config.Empty,
                        r.HasArea ? r.AreaDisplay.ToString(Config.NumFormat, ci) : Config.Empty,
                        r.HasVolume ? r.VolumeDisplay.ToString(Config.NumFormat, ci) : Config.Empty,
                    ]);

                    // Same rule as UpdateGrandTotals, but the total row always writes numbers, so
                    // a quantity no ticked row has appears as 0 instead of N/A.
                    if (!r.IsSubtotal && r.IsChecked)
                    {
                        if (r.HasLength) gl += r.LengthDisplay;
                        if (r.HasArea) ga += r.AreaDisplay;
                        if (r.HasVolume) gv += r.VolumeDisplay;
                    }
                }

                rows_out.Add([
                    Config.Empty, Config.TotalCategory, Config.Empty, Config.Empty,
                    gl.ToString(Config.NumFormat, ci),
                    ga.ToString(Config.NumFormat, ci),
                    gv.ToString(Config.NumFormat, ci),
                ]);

                // NumericColumns 3 to 6 are count, length, area and volume; units live in the
                // headers so cells hold bare numbers.
                var grids = new SpreadsheetFile.Sheet
                {
                    Name = Config.SheetName,
                    Headers = [
                        Config.ColState, Config.ColCategory, Config.ColTypeName,
                        Config.ColCount,
                        $"{Config.ColLength} ({currentUnits.Length})",
                        $"{Config.ColArea} ({currentUnits.Area})",
                        $"{Config.ColVolume} ({currentUnits.Volume})",
                    ],
                    Rows = rows_out,
                    NumericColumns = [3, 4, 5, 6],
                };

                QUANOVIO.ExcelPlus.CsvFiles.SaveSheetFiles([grids], dlg.FileName);
                SetStatus(Lang.T("已導出：", "Exported: ") + System.IO.Path.GetFileName(dlg.FileName), StatusKind.Success);
                Msg.Notify(Lang.T("匯出成功：\n", "Export success:\n") + dlg.FileName, Config.SheetName);
            }
            catch (System.Exception ex)
            {
                // Any failure while building or saving ends up only in the status line.
                SetStatus(Lang.T("導出出錯：", "Export error: ") + ex.Message, StatusKind.Error);
            }
        }

        private void ThemeToggle_Click(object s, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Replaces the brushes under fixed keys in this window's Resources with new ones each
        /// call, then syncs the toggle button's look.
        /// </summary>
        private void ApplyTheme(bool dark)
        {
            if (dark)
            {
                SetRes("BgWindow", "#2f343b"); SetRes("BgConfigPanel", "#373c44");
                SetRes("BgTableCell", "#252a32"); SetRes("BgChk", "#383e47");
                SetRes("TextMain", "#abb2bf"); SetRes("TextSub", "#616975");
                SetRes("BorderMain", "#1b1f23"); SetRes("BorderAccentPrimary", "#44acff");
                SetRes("BtnBg", "#373c44"); SetRes("BtnHoverBg", "#4285b5"); SetRes("BtnActiveBg", "#252a32");
            }
            else
            {
                SetRes("BgWindow", "#FFFFFF"); SetRes("BgConfigPanel", "#F6F8FA");
                SetRes("BgTableCell", "#EAEEF2"); SetRes("BgChk", "#9A9A99");
                SetRes("TextMain", "#24292F"); SetRes("TextSub", "#656D76");
                SetRes("BorderMain", "#DFDFDF"); SetRes("BorderAccentPrimary", "#F6F8FA");
                SetRes("BtnBg", "#F6F8FA"); SetRes("BtnHoverBg", "#0969DA"); SetRes("BtnActiveBg", "#0550AE");
            }
            if (themeButton != null) ThemeManager.SetToggle(themeButton, dark);
        }

        private void SetRes(string key, string color)
        {
            // ColorConverter parses the hex string; a malformed string would throw.
            Resources[key] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        }

        private void SetStatus(string message, StatusKind type = StatusKind.Neutral)
        {
            this.statusText.Text = message;
            // Neutral and any unlisted kind fall through to the default gray.
            this.statusText.Foreground = new System.Windows.Media.SolidColorBrush(type switch
            {
                StatusKind.Busy => System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88),
                StatusKind.Success => System.Windows.Media.Color.FromRgb(0x6B, 0xCB, 0x77),
                StatusKind.Warning => System.Windows.Media.Color.FromRgb(0xFF, 0xA5, 0x00),
                StatusKind.Error => System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B),
                _ => System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66),
            });
        }

        private enum StatusKind { Neutral, Busy, Success, Warning, Error }

        private void RequestHide()
        {
            // The handler may call this off the UI thread, so the hide is dispatched.
            Dispatcher.Invoke(() => { this.Hide(); });
        }

        private void RequestShow()
        {
            // Activate after Show brings the window to the front again.
            Dispatcher.Invoke(() => { this.Show(); this.Activate(); });
        }
    }
}
