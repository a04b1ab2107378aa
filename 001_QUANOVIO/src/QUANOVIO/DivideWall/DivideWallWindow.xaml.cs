/*
 * Drives a WPF dialog in a Revit add-in that splits chosen walls, either against a linked model or
 * against picked grids, and then exports the stored offset points as CSV and JSON. Every
 * Revit-side step (picking walls, picking grids, loading links, dividing) is started by raising a
 * queued ExternalEvent. The matching handler reports back through this window's public callbacks
 * or the delegates wired in the constructor. Those callbacks marshal their UI work onto the
 * dispatcher. The window keeps the current wall IDs and grids, copies them into the execute
 * handler just before raising the divide, and recomputes which divide buttons are enabled after
 * each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using Color = System.Windows.Media.Color;

namespace QUANOVIO.DivideWall
{
    public partial class DivideWallWindow : Window
    {
        // ═══════════════════════════════════════════════════════════
        //  Owner window anchoring
        // ═══════════════════════════════════════════════════════════

        internal Window OwnerWindow;

        /// <summary>
        /// The window that is hidden, shown and closed by this dialog;
        /// this window itself when no owner window is set.
        /// </summary>
        private Window W => OwnerWindow ?? this;

        // External Events
        private readonly ExternalEvent _selectWallsEvent;
        private readonly SelectWallsHandler _selectWallsHandler;
        private readonly ExternalEvent _loadLinksEvent;
        private readonly LoadLinksHandler _loadLinksHandler;
        private readonly ExternalEvent _executeEvent;
        private readonly ExecuteDivideHandler _executeHandler;
        private readonly ExternalEvent _selectGridsEvent;
        private readonly GridSelectionHandler _selectGridsHandler;

        // State (private backing fields)
        private List<GridData> _grids = new();
        /// <summary>
        /// Holds the walls the next divide will work on. A new pick replaces it, and after a divide
        /// it is replaced by the result IDs, so a second divide runs on the pieces rather than the
        /// originals.
        /// </summary>
        private List<ElementId> _wallIds = new();

        /// <summary>
        /// InitializeComponent must run first because every later step touches named controls. The
        /// handlers are also wired before any event is raised, since the constructor ends by
        /// queuing the link load, whose result comes back through OnLinksLoaded.
        /// </summary>
        public DivideWallWindow(
            ExternalEvent selectWallsEvent,
            SelectWallsHandler selectWallsHandler,
            ExternalEvent loadLinksEvent,
            LoadLinksHandler loadLinksHandler,
            ExternalEvent executeEvent,
            ExecuteDivideHandler executeHandler,
            ExternalEvent selectGridsEvent,
            GridSelectionHandler selectGridsHandler)
        {
            InitializeComponent();

            _selectWallsEvent = selectWallsEvent;
            _selectWallsHandler = selectWallsHandler;
            _loadLinksEvent = loadLinksEvent;
            _loadLinksHandler = loadLinksHandler;
            _executeEvent = executeEvent;
            _executeHandler = executeHandler;
            _selectGridsEvent = selectGridsEvent;
            _selectGridsHandler = selectGridsHandler;

            // The wall-select and execute handlers get a reference to the window itself. The link
            // and grid handlers only get delegate callbacks.
            _selectWallsHandler.Window = this;
            _executeHandler.Window = this;

            _loadLinksHandler.OnLinksLoaded = OnLinksLoaded;
            _selectGridsHandler.OnGridsSelected = OnGridsSelected;

            // Theme (shared ThemeManager)
            ThemeManager.Initialize();
            // Themes this window from ThemeManager's dark/light flag for it, after the shared
            // manager is initialised.
            ApplyDivideTheme(ThemeManager.ForWindow(this));

            // Defaults the export folder to the user's desktop; the user can overwrite it or use
            // the folder picker.
            ExportPathTextBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // Starts from the handler's current data state rather than assuming nothing has been
            // stored yet.
            ExportButton.IsEnabled = _executeHandler.HasCsvData;

            // Loads links as soon as the dialog opens, so the combo box fills without a click.
            SafeEvent.RaiseQueued(_loadLinksEvent);
        }

        // ───────────────────────────────────────────────────────────
        //  Theme toggle (Light/Dark)
        // ───────────────────────────────────────────────────────────
        private void OnToggleIsDark(object sender, RoutedEventArgs e)
        {
            // Flips this window's theme, then re-applies the brushes so they match the new flag.
            ThemeManager.ToggleWindow(this);
            ApplyDivideTheme(ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Replaces the window-level brush resources by key. Both branches set the same seventeen
        /// keys, so switching themes leaves no brush from the other theme behind. Only elements
        /// that look these keys up dynamically will repaint.
        /// </summary>
        private void ApplyDivideTheme(bool dark)
        {
            if (dark)
            {
                SetBrush("tabbg", "#202020");
                SetBrush("tabbd", "#3A3A3A");
                SetBrush("phdr", "#2C2C2C");
                SetBrush("pstrip", "#FF5F5F");
                SetBrush("gcbg", "#1B1B1B");
                SetBrush("gcbd", "#454545");
                SetBrush("gchdr", "#2C2C2C");
                SetBrush("gcrow", "#262626");
                SetBrush("cbtnb", "#383838");
                SetBrush("cbtnt", "#A0A0A0");
                SetBrush("disbg", "#2A2A2A");
                SetBrush("field", "#1B1B1B");
                SetBrush("ftxt", "#E6E6E6");
                SetBrush("info", "#242424");
                SetBrush("btnFg", "#FFFFFF");
                SetBrush("btnBg", "#4D4D4D");
                SetBrush("btnBd", "#4D4D4D");
            }
            else
            {
                SetBrush("tabbg", "#F0F0F0");
                SetBrush("tabbd", "#D9D9D9");
                SetBrush("phdr", "#FFFFFF");
                SetBrush("pstrip", "#C4314B");
                SetBrush("gcbg", "#FFFFFF");
                SetBrush("gcbd", "#D9D9D9");
                SetBrush("gchdr", "#ECEFF7");
                SetBrush("gcrow", "#F5F5F5");
                SetBrush("cbtnb", "#FFFFFF");
                SetBrush("cbtnt", "#4F4F4F");
                SetBrush("disbg", "#FFE9EE");
                SetBrush("field", "#FFFFFF");
                SetBrush("ftxt", "#1F1F1F");
                SetBrush("info", "#F5F5F5");
                SetBrush("btnFg", "#1F1F1F");
                SetBrush("btnBg", "#FFFFFF");
                SetBrush("btnBd", "#FFFFFF");
            }

            // Syncs the toggle's visual state with the theme just applied, skipping it if the
            // button is absent.
            if (ThemeToggleButton is not null)
                ThemeManager.SetToggle(ThemeToggleButton, dark);
        }

        private void SetBrush(string key, string hex)
        {
            // Parses a "#RRGGBB" string into an opaque colour and stores a new brush under the
            // key; a malformed string would throw here.
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        // ═══════════════════════════════════════════════════════════
        //  Select Wall(s) from current view
        // ═══════════════════════════════════════════════════════════

        private void OnSelectWall(object sender, RoutedEventArgs e)
        {
            // Disables the button so a second pick can't be queued while one is pending;
            // OnWallsSelected or ShowMessage turns it back on.
            UpdateStatus(Lang.T("กำลังเลือกกำแพงจาก view...", "Selecting walls from view..."), StatusKind.Pending);
            SelectWallsButton.IsEnabled = false;
            SafeEvent.RaiseQueued(_selectWallsEvent);
            // Hide our window so Revit's Pick UI can take focus clean;
            // OnWallsSelected re-shows it.
            W.Hide();
        }

        private void OnReset(object sender, RoutedEventArgs e)
        {
            // Clears only the wall selection and its result text; the grids and the chosen link
            // stay as they were.
            _wallIds.Clear();
            WallsListBox.Items.Clear();
            WallsListBox.Visibility = Visibility.Collapsed;
            WallsPanel.Visibility = Visibility.Collapsed;
            ClearWallsButton.IsEnabled = false;
            WallsStatusText.Visibility = Visibility.Collapsed;
            UpdateDivideButton();
            UpdateStatus(Lang.T("เตรียมพร้อม", "Ready"), StatusKind.Default);
        }

        public void OnWallsSelected(List<Wall> walls)
        {
            // Posts the work to the dispatcher because the call comes from the handler side. The
            // window is re-shown before the empty check, so a cancelled pick never leaves the
            // dialog hidden.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                W.Show();
                W.Activate();
                SelectWallsButton.IsEnabled = true;

                if (walls == null || walls.Count == 0)
                {
                    UpdateStatus(Lang.T("ไม่ได้เลือกกำแพง", "No wall selected"), StatusKind.Default);
                    return;
                }

                // Replaces any earlier selection rather than adding to it.
                _wallIds = walls.Select(w => w.Id).ToList();
                WallsListBox.Items.Clear();
                foreach (Wall wall in walls)
                    WallsListBox.Items.Add($"{wall.Name}  ID: {wall.Id}");

                WallsListBox.Visibility = Visibility.Visible;
                WallsPanel.Visibility = Visibility.Visible;

                // For example, three walls give the English label "3 WALLS".
                WallCountLabel.Text = Lang.T($"{walls.Count} กำแพง", $"{walls.Count} WALLS");
                ClearWallsButton.IsEnabled = true;
                // Hides the previous divide summary, which no longer describes the new selection.
                WallsStatusText.Visibility = Visibility.Collapsed;

                UpdateDivideButton();
                UpdateStatus(Lang.T($"เลือกกำแพง {walls.Count} บาน", $"{walls.Count} wall(s) selected"), StatusKind.Success);
            }));
        }

        private void OnSelectLinkedFile(object sender, RoutedEventArgs e)
        {
            UpdateStatus(Lang.T("กำลังค้นหาไฟล์ที่ link อยู่...", "Searching linked files..."), StatusKind.Pending);
            SafeEvent.RaiseQueued(_loadLinksEvent);
        }

        /// <summary>
        /// Rebuilds the combo box from scratch on each load, so a repeated search never duplicates
        /// entries.
        /// </summary>
        private void OnLinksLoaded(List<LinkInstanceData> links)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                LinkComboBox.Items.Clear();
                foreach (LinkInstanceData link in links)
                    LinkComboBox.Items.Add(link);

                if (links.Count > 0)
                {
                    // Selects the first link automatically so a divide can start straight away;
                    // UpdateDivideButton below then enables it if walls are also chosen.
                    LinkComboBox.SelectedIndex = 0;
                    LinkInfoText.Text = Lang.T($"พบ {links.Count} ไฟล์ที่มี link อยู่", $"FOUND {links.Count} link(s)");
                    UpdateStatus(Lang.T($"พบ {links.Count} ไฟล์ที่มี link อยู่", $"Found {links.Count} link(s)"), StatusKind.Success);
                }
                else
                {
                    LinkInfoText.Text = Lang.T("ค้นหาไฟล์ที่มี link", "SEARCH LINKED FILES");
                    UpdateStatus(Lang.T("ไม่พบ link model ในโปรเจก", "No linked model found in this project"), StatusKind.Caution);
                }
                UpdateDivideButton();
            }));
        }

        private void OnLinkChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDivideButton();
        }

        private void OnDivideWall(object sender, RoutedEventArgs e)
        {
            var selectedLink = LinkComboBox.SelectedItem as LinkInstanceData;
            // Does nothing unless a link is chosen and walls are selected; this repeats the
            // button's enable rule in case the click arrives anyway.
            if (selectedLink == null || _wallIds.Count == 0) return;

            DivideLinkButton.IsEnabled = false;
            UpdateStatus(Lang.T("กำลังตัดกำแพง...", "Dividing walls..."), StatusKind.Pending);

            // Passes a copy, so clearing or replacing _wallIds before the queued event runs does
            // not change what gets divided.
            _executeHandler.SourceWallIds = new List<ElementId>(_wallIds);
            _executeHandler.LinkInstance = selectedLink.LinkInstance;
            // Link mode sets LinkInstance and clears the grid curves; OnDivideGrid does the
            // reverse. Leftover values from the other mode are always overwritten.
            _executeHandler.SourceGridCurves = null;
            // Clears the previous run's export data before the new divide is queued.
            _executeHandler.ResetCsvData();

            SafeEvent.RaiseQueued(_executeEvent);
        }

        private void OnSelectGrid(object sender, RoutedEventArgs e)
        {
            UpdateStatus(Lang.T("กำลังเลือก Grid จาก view...", "Selecting Grids from view..."), StatusKind.Pending);
            SelectGridsButton.IsEnabled = false;
            SafeEvent.RaiseQueued(_selectGridsEvent);
            // Hides the dialog during the grid pick for the same reason as the wall pick;
            // OnGridsSelected shows it again.
            W.Hide();
        }

        private void OnResetGrid(object sender, RoutedEventArgs e)
        {
            // Clears only the grids; the wall selection is kept.
            _grids.Clear();
            GridsListBox.Items.Clear();
            GridsListBox.Visibility = Visibility.Collapsed;
            GridsPanel.Visibility = Visibility.Collapsed;
            ClearGridsButton.IsEnabled = false;
            UpdateDivideButton();
            UpdateStatus(Lang.T("เตรียมพร้อม", "Ready"), StatusKind.Default);
        }

        public void OnGridsSelected(List<GridData> grids)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                W.Show();
                W.Activate();
                SelectGridsButton.IsEnabled = true;

                // Treats a null result as an empty pick, so the panel collapses and the status
                // reports no grid.
                _grids = grids ?? new List<GridData>();

                GridsListBox.Items.Clear();
                foreach (var grid in _grids)
                    GridsListBox.Items.Add(grid);

                int gridCount = _grids.Count;
                GridsListBox.Visibility = gridCount > 0 ? Visibility.Visible : Visibility.Collapsed;
                GridsPanel.Visibility = gridCount > 0 ? Visibility.Visible : Visibility.Collapsed;
                GridCountText.Text = Lang.T($"{gridCount} เส้น", $"{gridCount} GRIDS");

                ClearGridsButton.IsEnabled = gridCount > 0;

                UpdateDivideButton();
                if (gridCount > 0)
                    UpdateStatus(Lang.T($"เลือก Grid {gridCount} เส้น", $"{gridCount} grid(s) selected"), StatusKind.Success);
                else
                    UpdateStatus(Lang.T("ไม่ได้เลือก Grid", "No Grid selected"), StatusKind.Default);
            }));
        }

        private void OnDivideGrid(object sender, RoutedEventArgs e)
        {
            // Needs both walls and grids; no link is involved in this mode.
            if (_wallIds.Count == 0 || _grids.Count == 0) return;

            DivideGridButton.IsEnabled = false;
            UpdateStatus(Lang.T("กำลังตัดกำแพงด้วย Grid...", "Dividing walls with Grid..."), StatusKind.Pending);

            _executeHandler.SourceWallIds = new List<ElementId>(_wallIds);
            _executeHandler.LinkInstance = null;
            // Drops grids without a curve. For example, three picked grids with one null curve
            // send two curves to the handler.
            _executeHandler.SourceGridCurves = _grids.Select(g => g.Curve).Where(c => c != null).ToList();
            _executeHandler.ResetCsvData();

            SafeEvent.RaiseQueued(_executeEvent);
        }

        // Called from ExecuteDivideHandler with the divide result
        public void OnDivideComplete(int divided, int kept, List<ElementId>? resultIds, List<string>? warnings)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Replaces the selection with the divide's result IDs. A null result empties it,
                // and UpdateDivideButton then disables both divide buttons.
                _wallIds = resultIds ?? new List<ElementId>();

                WallsListBox.Items.Clear();
                foreach (ElementId id in _wallIds)
                    WallsListBox.Items.Add($"ID: {id}");

                // The English label shows only the bare count.
                WallCountLabel.Text = Lang.T($"{_wallIds.Count} บาน", $"{_wallIds.Count}");
                WallsListBox.Visibility = _wallIds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                WallsPanel.Visibility = _wallIds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                // Warnings turn both the summary and the status to caution. For example, divided
                // 4, kept 1 and 2 warnings give "Divided 4 / Kept 1  ⚠️ original retained 2" with
                // an orange status.
                int warnCount = warnings?.Count ?? 0;
                string statusText = Lang.T($"ตัด {divided} / เก็บ {kept} บาน", $"Divided {divided} / Kept {kept}");
                if (warnCount > 0)
                    statusText += Lang.T($"  ⚠️ เก็บต้นฉบับ {warnCount} บาน", $"  ⚠️ original retained {warnCount}");
                WallsStatusText.Text = statusText;

                WallsStatusText.Visibility = Visibility.Visible;
                // Enables export once the handler reports stored data from this run.
                ExportButton.IsEnabled = _executeHandler.HasCsvData;

                UpdateDivideButton();

                string statusMsg;
                StatusKind statusKind;
                if (warnCount > 0)
                {
                    statusMsg = Lang.T($"มีข้อควรระวัง {warnCount} บาน", $"{warnCount} wall(s) with warnings");
                    statusKind = StatusKind.Caution;
                }
                else
                {
                    statusMsg = Lang.T($"ตัดสำเร็จ {divided} บาน", $"Divided {divided} wall(s)");
                    statusKind = StatusKind.Success;
                }

                UpdateStatus(statusMsg, statusKind);

                string toastBody = Lang.T(
                    $"ตัด {divided} บาน / เก็บต้นฉบับ {kept} บาน\n🗂 ชุดจุดทางกลับไว้ใน memory แล้ว — กด CSV:JSON",
                    $"Divided {divided} wall(s) / kept original {kept} wall(s)\n🗂 Offset points stored in memory — press Export CSV/JSON below");
                if (warnCount > 0)
                    toastBody += Lang.T($"\n⚠️ มีข้อควรระวัง {warnCount} บาน", $"\n⚠️ {warnCount} wall(s) with warnings");
                // Shows a notification owned by this window that summarises the same counts as the
                // status.
                Msg.Notify(this, toastBody, "🪲 Wall Divide");
            }));
        }

        // ═══════════════════════════════════════════════════════════
        //  Export Offset Points (CSV + JSON)
        // ═══════════════════════════════════════════════════════════

        private void OnExportCsv(object sender, RoutedEventArgs e)
        {
            // Guards a direct click while the handler holds nothing; only a status message is
            // shown.
            if (!_executeHandler.HasCsvData)
            {
                UpdateStatus(Lang.T("ไม่มีชุดจุดทางกลับไว้ใน memory — ตัดกำแพงก่อนส้นt", "Nothing in memory yet — run the wall divide first"), StatusKind.Caution);
                return;
            }

            // A null text box value becomes an empty string and is passed on trimmed.
            string exportDir = ExportPathTextBox.Text?.Trim() ?? "";

            try
            {
                // ExportCsvTo reports failure in two ways: an empty or null directory gives the
                // caution branch, and a thrown exception gives the error branch with the exception
                // message.
                string directory = _executeHandler.ExportCsvTo(exportDir);
                if (!string.IsNullOrEmpty(directory))
                {
                    UpdateStatus(Lang.T("CSV + JSON → ", "CSV + JSON saved to ") + directory, StatusKind.Success);
                    string toastBody = Lang.T("\n🪲 ไฟล์ CSV:JSON","Export CSV/JSON completed\n") + directory;
                    Msg.Notify(
                        toastBody,
                        Lang.T("🪲 แบ่งกำแพง", "🪲 Wall Divide"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    UpdateStatus(Lang.T("ไม่สามารถเขียนไฟล์ CSV ได้ — ตรวจสอบ path", "Cannot write CSV/JSON — administrative path error"), StatusKind.Caution);
                }
            }
            catch (Exception ex)
            {
                UpdateStatus(Lang.T("ผิดพลาดไม่สามารถเขียนไฟล์ CSV ได้ — ตรวจสอบ path", "Export error — cannot write CSV/JSON: ") + ex.Message, StatusKind.Error);
            }
        }

        private void OnBrowseFolder(object sender, RoutedEventArgs e)
        {
            // Opens the picker at the current path; a cancelled pick returns empty and leaves the
            // text unchanged.
            string picked = ExplorerFolderPicker.Pick(Lang.T("เลือกโฟลเดอร์สำหรับไฟล์ CSV", "Select folder for CSV and JSON"), ExportPathTextBox.Text?.Trim() ?? "");
            if (!string.IsNullOrEmpty(picked))
                ExportPathTextBox.Text = picked;
        }


        /// <summary>
        /// Error callback for the handlers. It re-enables wall picking, recomputes the divide
        /// buttons so a disabled one recovers, and shows the message in red.
        /// </summary>
        public void ShowMessage(string msg)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                SelectWallsButton.IsEnabled = true;
                UpdateDivideButton();
                UpdateStatus(msg, StatusKind.Error);
            }));
        }

        /// <summary>
        /// Single place that decides both divide buttons: link mode needs walls plus a chosen link,
        /// and grid mode needs walls plus at least one grid.
        /// </summary>
        private void UpdateDivideButton()
        {
            DivideLinkButton.IsEnabled = _wallIds.Count > 0 && LinkComboBox.SelectedItem != null;
            // Skips the grid button if the control is not present.
            if (DivideGridButton != null)
                DivideGridButton.IsEnabled = _wallIds.Count > 0 && _grids.Count > 0;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // Closes the owner window when one is set, otherwise this dialog.
            W.Close();
        }

        /// <summary>
        /// Sets the text and colours both the indicator dot and the text by state. Pending is the
        /// one state where they differ, with a yellow dot over gray text.
        /// </summary>
        private void UpdateStatus(string msg, StatusKind state = StatusKind.Default)
        {
            StatusText.Text = msg;

            // State colour:
            //   Default → neutral gray
            //   Pending → yellow
            //   Success → green
            //   Caution → orange
            //   Error   → red
            Color c, tc;
            switch (state)
            {
                case StatusKind.Pending:
                    c  = Color.FromRgb(0xFF, 0xC1, 0x07);
                    tc = Color.FromRgb(0x88, 0x88, 0x88);
                    break;
                case StatusKind.Success:
                    c  = Color.FromRgb(0x6B, 0xCB, 0x77);
                    tc = Color.FromRgb(0x6B, 0xCB, 0x77);
                    break;
                case StatusKind.Caution:
                    c  = Color.FromRgb(0xFF, 0xA5, 0x00);
                    tc = Color.FromRgb(0xFF, 0xA5, 0x00);
                    break;
                case StatusKind.Error:
                    c  = Color.FromRgb(0xFF, 0x6B, 0x6B);
                    tc = Color.FromRgb(0xFF, 0x6B, 0x6B);
                    break;
                default: // Default
                    c  = Color.FromRgb(0x44, 0x44, 0x44);
                    tc = Color.FromRgb(0x66, 0x66, 0x66);
                    break;
            }
            StatusIndicator.Fill = new SolidColorBrush(c);
            StatusText.Foreground = new SolidColorBrush(tc);
        }

        /// <summary>
        /// Used only by UpdateStatus to pick the status colours.
        /// </summary>
        private enum StatusKind
        {
            Default = 0,
            Pending = 1,
            Success = 2,
            Caution = 3,
            Error = 4,
        }
    }
}
