/*
 * Lets the user pick a source Revit file and a target file, lists the source's grids and levels,
 * and copies the checked ones into the target through a Revit external event. Opening files and
 * copying run later in the external event handler. The view model writes its request into the
 * handler's fields, raises the event, and gets the result back through three callbacks: file
 * opened, copy done, or error. IsBusy stays true from each request until a callback arrives, and
 * the command can-execute checks read IsBusy. The active tab decides whether the counts,
 * select-all and copy act on grids or on levels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using QUANOVIO.Shared;
using static QUANOVIO.Shared.Lang;
using static QUANOVIO.Shared.Msg;
using static QUANOVIO.Shared.ProjUnits;
using QUANOVIO;
using QUANOVIO.CopyView;
using QUANOVIO.FilterPlus.ViewModels;

// ============================================================================
// GridCopyViewModel — GridCopyWindow 顯示的資料與行為
//
// 兩個 Revit 檔：
//   SourceDocument = 來源檔（使用者按鈕選取）
//   TargetDocument = 目標檔（使用者按鈕選取，或 toggle 即時使用目前已開啟檔）
//
// 功能：
//   1. 開啟 / 讀取原檔（按鈕觸發）+ 列表資訊 + 計數
//   2. 使用目前已開啟檔作為目標（UseCurrentAsTarget，勾選即立即執行）
//   3. 開啟 / 讀取目標檔（按鈕觸發）
//   4. 全選 / 全不選
//   5. 複製選取的軸線 / 標高（顯示結果 / 失敗）
// ============================================================================

#nullable enable

namespace QUANOVIO.CopyGrid
{
    /// <summary>
    /// View model bound by GridCopyWindow; it raises PropertyChanged for both stored and derived
    /// properties so the bindings refresh.
    /// </summary>
    public class GridCopyViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Used only to read the active document when UseCurrentAsTarget is switched on.
        /// </summary>
        private readonly UIApplication uiApplication;
        /// <summary>
        /// Raised after the handler's request fields are filled; the handler does the Revit work in
        /// API context.
        /// </summary>
        private readonly ExternalEvent externalEvent;
        /// <summary>
        /// Shared with the external event: request fields are written here before raising, and its
        /// callbacks are assigned in the constructor.
        /// </summary>
        private readonly GridCopyExternalEventHandler eventHandler;
        /// <summary>
        /// Null until the handler reports the source file opened; it is reset to null when a new
        /// source is browsed so copying stays disabled meanwhile.
        /// </summary>
        private Document? sourceDocument; // 來源檔
        /// <summary>
        /// Set by the open callback or by the use-current toggle; CanCopy rejects it when it is the
        /// same object as the source.
        /// </summary>
        private Document? targetDocument; // 目標檔

        private enum OperationKind { GridCopy, None }
        /// <summary>
        /// GridCopy is set by a grid copy and None by a level copy; OnCopyDone picks its grid or
        /// level wording from this value.
        /// </summary>
        private OperationKind currentOperation;

        private string sourceFilePath = string.Empty;
        private string targetFilePath = string.Empty;
        /// <summary>
        /// Initial hint shown before any file is chosen.
        /// </summary>
        private string statusMessage = T("選取來源檔以開始。", "Select source file to begin.");
        private bool isBusy;
        /// <summary>
        /// The collections are readonly and only cleared and refilled, so bindings keep the same
        /// instances.
        /// </summary>
        private readonly ObservableCollection<GridItem> gridItems = new();

        // Level 相關（複製標高）
        private readonly ObservableCollection<LevelItem> levelItems = new();

        /// <summary>
        /// Tab index 1 is the levels tab; every other index is treated as the grids tab.
        /// </summary>
        private int activeTabIndex;

        private bool IsLevelTab => activeTabIndex == 1;

        /// <summary>
        /// Backing field read directly by the target-browse can-execute check so the browse button
        /// is disabled while the toggle is on.
        /// </summary>
        private bool useCurrentAsTarget;

        private readonly ICommand browseSourceCommand;
        private readonly ICommand browseTargetCommand;
        private readonly ICommand selectAllCommand;
        private readonly ICommand deselectAllCommand;
        private readonly ICommand copyCommand;

        public ObservableCollection<GridItem> GridItems => gridItems;

        public ObservableCollection<LevelItem> LevelItems => levelItems;

        public int ActiveTabIndex
        {
            get => activeTabIndex;
            // The counts, button text and command can-execute results all depend on the tab, so a
            // tab change notifies them and asks WPF to requery the commands; setting the same
            // index does nothing.
            set { if (activeTabIndex == value) return; activeTabIndex = value; OnPropertyChanged(nameof(ActiveTabIndex)); OnPropertyChanged(nameof(CurrentSelectedCount)); OnPropertyChanged(nameof(CurrentTotalCount)); OnPropertyChanged(nameof(CopyButtonText)); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>統計計數：目前 tab 選取數（TargetGrids tab = 選取軸線數；TargetLevels tab = 選取標高數）</summary>
        public int CurrentSelectedCount => IsLevelTab ? SelectedLevelCount : SelectedCount;

        /// <summary>統計計數：目前 tab 掃到總數</summary>
        public int CurrentTotalCount => IsLevelTab ? LevelItems.Count : GridItems.Count;

        /// <summary>bind 到「複製選取的軸線/標高」按鈕文字</summary>
        public string CopyButtonText => IsLevelTab
            ? T("複製選取的標高", "Copy Selected Levels")
            : T("複製選取的軸線", "Copy Selected Grids");

        public string SourceFilePath
        {
            get => sourceFilePath;
            private set
            {
                sourceFilePath = value;
                OnPropertyChanged(nameof(SourceFilePath));
                OnPropertyChanged(nameof(SourceFileName));
            }
        }

        /// <summary>
        /// Shows only the file name, or a placeholder while no path is set.
        /// </summary>
        public string SourceFileName => !string.IsNullOrEmpty(sourceFilePath)
            ? Path.GetFileName(sourceFilePath)
            : T("(未選擇)", "(none)");

        public string TargetFilePath
        {
            get => targetFilePath;
            private set
            {
                targetFilePath = value;
                OnPropertyChanged(nameof(TargetFilePath));
                OnPropertyChanged(nameof(TargetFileName));
            }
        }

        public string TargetFileName => !string.IsNullOrEmpty(targetFilePath)
            ? Path.GetFileName(targetFilePath)
            : T("(未選擇)", "(none)");

        public string StatusMessage { get => statusMessage; set { statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); } }

        /// <summary>
        /// Blocks browsing and copying through the can-execute checks while a request is waiting on
        /// the external event.
        /// </summary>
        public bool IsBusy { get => isBusy; set { isBusy = value; OnPropertyChanged(nameof(IsBusy)); } }

        public bool UseCurrentAsTarget
        {
            get => useCurrentAsTarget;
            // Turning the toggle on immediately adopts the active document as target; turning it
            // off only re-enables target browsing and keeps the current target.
            set
            {
                useCurrentAsTarget = value;
                OnPropertyChanged(nameof(UseCurrentAsTarget));
                if (value) UseActiveDocumentAsTarget();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Counted on every read by scanning the list, so it always matches the checkboxes.
        /// </summary>
        public int SelectedCount => GridItems.Count(item => item.IsSelected);

        public int SelectedLevelCount => LevelItems.Count(item => item.IsSelected);

        public ICommand BrowseSourceCommand => browseSourceCommand;
        public ICommand BrowseTargetCommand => browseTargetCommand;
        public ICommand SelectAllCommand => selectAllCommand;
        public ICommand DeselectAllCommand => deselectAllCommand;
        public ICommand CopyGridsCommand => copyCommand;

        /// <summary>
        /// Assigns the three callbacks on the handler before any request can be raised, so every
        /// open or copy result reaches this instance.
        /// </summary>
        public GridCopyViewModel(UIApplication uiApp, ExternalEvent exEvent, GridCopyExternalEventHandler handler)
        {
            uiApplication = uiApp;
            externalEvent = exEvent;
            eventHandler = handler;

            eventHandler.OnFileOpened = OnFileOpened; // (doc, isSource)
            eventHandler.OnCopyDone = OnCopyDone;
            eventHandler.OnError = OnError;

            // Source browsing is allowed whenever nothing is pending; target browsing is also
            // blocked while the active document is used as target.
            browseSourceCommand = new RelayCommand(BrowseSource, () => !isBusy);
            browseTargetCommand = new RelayCommand(BrowseTarget, () => !isBusy && !useCurrentAsTarget);
            // Select-all and deselect-all are enabled only when the list of the active tab has
            // items.
            selectAllCommand = new RelayCommand(SelectAll, () => IsLevelTab ? LevelItems.Any() : GridItems.Any());
            deselectAllCommand = new RelayCommand(DeselectAll, () => IsLevelTab ? LevelItems.Any() : GridItems.Any());
            // Copy needs both documents, distinct from each other, at least one checked item on
            // the active tab, and no pending request.
            copyCommand = new RelayCommand(Copy, () => CanCopy());
        }

        // --- Commands ---

        private void BrowseSource()
        {
            // Single .rvt file chosen through the standard Win32 dialog; cancelling leaves the
            // current state untouched.
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = T("選擇原檔（來源贊助：要複製軸線 / 標高）", "Select Source File (grids/levels to copy)"),
                Filter = T("Revit 檔|*.rvt|所有檔案|*.*", "Revit files|*.rvt|All files|*.*"),
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog() != true) return;

            SourceFilePath = dialog.FileName;
            // The old source document and both lists are dropped before the new file loads, so
            // stale items cannot be copied from the wrong file.
            sourceDocument = null;
            GridItems.Clear();
            LevelItems.Clear();
            OnPropertyChanged(nameof(GridItems));
            OnPropertyChanged(nameof(LevelItems));
            OnPropertyChanged(nameof(CurrentSelectedCount));
            OnPropertyChanged(nameof(CurrentTotalCount));
            StatusMessage = T($"正在讀取 {Path.GetFileName(dialog.FileName)}…", $"Loading {Path.GetFileName(dialog.FileName)}...");
            // Stays busy until OnFileOpened or OnError clears it.
            IsBusy = true;

            // The handler's fields must be set before the event is raised, since the handler reads
            // them when it runs; IsSourceFile tells the callback which slot to fill.
            eventHandler.CurrentAction = GridCopyExternalEventHandler.ActionType.OpenFile;
            eventHandler.FilePath = dialog.FileName;
            eventHandler.IsSourceFile = true;
            SafeEvent.RaiseQueued(externalEvent);
        }

        private void BrowseTarget()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = T("選擇目標檔（要貼軸線 / 標高）", "Select Target File (where grids will be pasted)"),
                Filter = T("Revit 檔|*.rvt|所有檔案|*.*", "Revit files|*.rvt|All files|*.*"),
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog() != true) return;

            TargetFilePath = dialog.FileName;
            // Clearing the old target disables copying until the handler reports the new file
            // opened.
            targetDocument = null;
            StatusMessage = T($"正在讀取 {Path.GetFileName(dialog.FileName)}…（請稍候）", $"Loading {Path.GetFileName(dialog.FileName)}... (please wait)");
            IsBusy = true;

            // Same request as for the source, with IsSourceFile false so OnFileOpened stores the
            // result as target.
            eventHandler.CurrentAction = GridCopyExternalEventHandler.ActionType.OpenFile;
            eventHandler.FilePath = dialog.FileName;
            eventHandler.IsSourceFile = false;
            SafeEvent.RaiseQueued(externalEvent);
        }

        private void UseActiveDocumentAsTarget()
        {
            // Uses whatever document is active in Revit at the moment the toggle is checked.
            Document? document = uiApplication?.ActiveUIDocument?.Document;
            // Family documents and the no-document case are refused; the toggle is turned back off
            // through the field and a notification, which skips this method from running again.
            if (document == null || document.IsFamilyDocument)
            {
                StatusMessage = T("請先開啟目標檔（不能是族編輯環境）。", "Open a target file first (cannot be Family environment).");
                useCurrentAsTarget = false;
                OnPropertyChanged(nameof(UseCurrentAsTarget));
                return;
            }
            targetDocument = document;
            // An unsaved document has an empty PathName, so the display name falls back to its
            // title.
            TargetFilePath = document.PathName;
            string displayName = string.IsNullOrEmpty(document.PathName) ? document.Title : Path.GetFileName(document.PathName);
            StatusMessage = T($"目標檔已確認：{displayName}", $"Target file confirmed: {displayName}");
        }

        // --- ExternalEvent 回調 ---

        private void OnFileOpened(Document doc, bool isSource)
        {
            // Called by the handler once the requested file is open; isSource says which slot it
            // fills.
            if (isSource)
            {
                sourceDocument = doc;
                SourceFilePath = doc.PathName;
                // Both lists are built from the same source document, so the grid and level tabs
                // always show the same file.
                LoadGrids();
                LoadLevels();
                StatusMessage = T($"已讀取來源 {SourceFileName}，軸線 {GridItems.Count} 條，標高 {LevelItems.Count} 個",
                                  $"Source loaded: {SourceFileName}, {GridItems.Count} grids, {LevelItems.Count} levels");
            }
            else
            {
                targetDocument = doc;
                TargetFilePath = doc.PathName;
                StatusMessage = T($"目標檔已確認：{TargetFileName}", $"Target file confirmed: {TargetFileName}");
            }
            // Clears the busy state set by BrowseSource or BrowseTarget.
            IsBusy = false;
        }

        /// <summary>
        /// Called by the handler with the number of elements it copied.
        /// </summary>
        private void OnCopyDone(int count)
        {
            // GridCopy selects the grid wording; None, set by CopyLevels, selects the level
            // wording.
            StatusMessage = currentOperation != OperationKind.None
                ? T($"✓ 成功複製 {count} 條軸線到 {TargetFileName}", $"OK Successfully copied {count} grids to {TargetFileName}")
                : T($"✓ 成功複製 {count} 個標高到 {TargetFileName}", $"OK Successfully copied {count} levels to {TargetFileName}");
            IsBusy = false;
            Msg.Notify(currentOperation != OperationKind.None
                ? T($"✓ 已成功複製 {count} 條軸線到 {TargetFileName}！視窗即將關閉。", $"OK {count} grids copied to {TargetFileName}! Window will close shortly.")
                : T($"✓ 已成功複製 {count} 個標高到 {TargetFileName}！視窗即將關閉。", $"OK {count} levels copied to {TargetFileName}! Window will close shortly."),
                "Grid Copy");
        }

        /// <summary>
        /// Receives the handler's error text; it resets busy so the user can try again, and reports
        /// the text both in the status line and in an error box.
        /// </summary>
        private void OnError(string message)
        {
            StatusMessage = T($"✗ 複製失敗：{message}", $"NG Copy failed: {message}");
            IsBusy = false;
            Msg.Show(message, T("複製失敗", "Copy Failed"), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // --- 列表填充 ---

        private void LoadGrids()
        {
            // Rebuilt from scratch on every load; with no source document the list stays empty.
            GridItems.Clear();
            if (sourceDocument == null) return;
            // Natural ordering places, for example, grid 2 before grid 10 instead of the plain
            // text order 1, 10, 2.
            foreach (Grid grid in new FilteredElementCollector(sourceDocument).OfClass(typeof(Grid)).Cast<Grid>()
                                .OrderBy(g => g.Name, NaturalStringComparer.Instance).ToList())
            {
                string curveType = GetCurveTypeName(grid.Curve);
                // Shows "?" when the grid's type element cannot be found.
                string typeName = sourceDocument.GetElement(grid.GetTypeId())?.Name ?? "?";
                string bubbleInfo = GetBubbleInfo(grid);
                GridItem item = new GridItem
                {
                    Id = grid.Id,
                    Name = grid.Name,
                    CurveType = curveType,
                    TypeName = typeName,
                    BubbleInfo = bubbleInfo,
                    IsSelected = true
                };
                // Lets checkbox changes on an item refresh the selected count and the copy button
                // state.
                item.PropertyChanged += OnGridItemPropertyChanged;
                GridItems.Add(item);
            }
            OnPropertyChanged(nameof(GridItems));
            OnPropertyChanged(nameof(CurrentSelectedCount));
            OnPropertyChanged(nameof(CurrentTotalCount));
        }

        private void LoadLevels()
        {
            LevelItems.Clear();
            if (sourceDocument == null) return;
            // Levels are listed from lowest to highest elevation.
            foreach (Level level in (from lv in new FilteredElementCollector(sourceDocument).OfClass(typeof(Level)).Cast<Level>()
                                   orderby lv.Elevation select lv).ToList())
            {
                double elevation = level.Elevation;
                UnitUtils.ConvertFromInternalUnits(elevation, UnitTypeId.Millimeters);
                string typeName = sourceDocument.GetElement(level.GetTypeId())?.Name ?? "?";
                LevelItem item = new LevelItem
                {
                    Id = level.Id,
                    Name = level.Name,
                    Elevation = Len(elevation, true),
                    ElevationFt = elevation,
                    TypeName = typeName,
                    IsSelected = true
                };
                item.PropertyChanged += OnLevelItemPropertyChanged;
                LevelItems.Add(item);
            }
            OnPropertyChanged(nameof(LevelItems));
            OnPropertyChanged(nameof(CurrentSelectedCount));
            OnPropertyChanged(nameof(CurrentTotalCount));
        }

        // --- 全選 / 全不選 ---

        private void SelectAll()
        {
            // Acts only on the list of the active tab; the other tab's checkboxes are left as they
            // were.
            if (IsLevelTab)
            {
                foreach (LevelItem item in LevelItems) item.IsSelected = true;
            }
            else
            {
                foreach (GridItem item in GridItems) item.IsSelected = true;
            }
            // Item changes already notify through the item handlers; these extra notifications
            // refresh bindings on the collections themselves.
            OnPropertyChanged(nameof(GridItems));
            OnPropertyChanged(nameof(LevelItems));
            OnPropertyChanged(nameof(CurrentSelectedCount));
        }

        private void DeselectAll()
        {
            if (IsLevelTab)
            {
                foreach (LevelItem item in LevelItems) item.IsSelected = false;
            }
            else
            {
                foreach (GridItem item in GridItems) item.IsSelected = false;
            }
            OnPropertyChanged(nameof(GridItems));
            OnPropertyChanged(nameof(LevelItems));
            OnPropertyChanged(nameof(CurrentSelectedCount));
        }

        /// <summary>
        /// Example: source and target set to the same opened document returns false even with items
        /// checked, because the reference check rejects copying a file into itself.
        /// </summary>
        private bool CanCopy()
        {
            bool hasSel = IsLevelTab ? LevelItems.Any(item => item.IsSelected) : GridItems.Any(item => item.IsSelected);
            return sourceDocument != null && targetDocument != null && !ReferenceEquals(sourceDocument, targetDocument) && hasSel && !isBusy;
        }

        private void Copy()
        {
            // The levels tab has its own flow with a different conflict dialog.
            if (IsLevelTab)
            {
                CopyLevels();
                return;
            }

            var selected = GridItems.Where(item => item.IsSelected).ToList();
            List<ElementId> selectedIds = selected
                .Select(item => item.Id).ToList();

            // Guard for the case where the command runs with nothing checked.
            if (!selectedIds.Any())
            {
                StatusMessage = T("請至少勾選一條軸線。", "Select at least one grid.");
                return;
            }

            // 比對選到的軸線名稱是否與目標檔已有軸線重複。
            HashSet<string> existingInTarget = new FilteredElementCollector(targetDocument)
                .OfClass(typeof(Grid))
                .Cast<Grid>()
                .Select(g => g.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Target grid names are compared ignoring case, so a checked grid "a1" counts as a
            // conflict with an existing "A1".
            var conflicts = GridItems
                .Where(item => item.IsSelected && existingInTarget.Contains(item.Name))
                .Select(item => item.Name)
                .ToList();

            if (conflicts.Any())
            {
                // At most five names are listed; for example, 8 conflicts show five names and the
                // line "and 3 more".
                string sample = string.Join("、", conflicts.Take(5));
                string more = conflicts.Count > 5 ? T($"\n…以及另外 {conflicts.Count - 5} 條", $"\n...and {conflicts.Count - 5} more") : string.Empty;
                var answer = Msg.Show(
                    T($"目標檔已有同名軸線（例如：{sample}{more}）。\n\n",
                      $"The target already has grids with these names (e.g. {sample}{more}).\n\n") +
                    T("複製時 Revit 會偵測到 Copy/Paste 的重複名稱衝突。\n" +
                              "工具會呼叫 SuppressCopyGridNameConflicts 等價手段抑制衝突，\n" +
                              "自動以「名稱 + 從來源檔」前綴區分，確保全部貼上。\n\n" +
                              "是否繼續複製？",
                       "Copy/Paste naming conflicts will occur.\n" +
                              "The tool suppresses the conflict and prefixes\n" +
                              "names with \"Name + from source file\" so all are pasted.\n\nContinue?"),
                    T("同名軸線警告", "Grid Name Conflict"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                // Any answer other than Yes cancels before anything is sent to the handler.
                if (answer != MessageBoxResult.Yes) return;
            }

            // Recorded before raising so OnCopyDone reports grids.
            currentOperation = OperationKind.GridCopy;

            IsBusy = true;
            StatusMessage = T("複製開始，請稍候…", "Starting copy, please wait...");
            // Request fields are filled before the event is raised; the handler copies the ids
            // from the source document into the target document.
            eventHandler.CurrentAction = GridCopyExternalEventHandler.ActionType.CopyGrids;
            eventHandler.SelectedIds = selectedIds;
            eventHandler.SourceDocument = sourceDocument;
            eventHandler.TargetDocument = targetDocument;
            SafeEvent.RaiseQueued(externalEvent);
        }

        /// <summary>複製標高：檢查同名衝突、讓使用者選擇覆蓋或重新命名。</summary>
        private void CopyLevels()
        {
            // Same selection and empty-selection guard as the grid copy.
            var selected = LevelItems.Where(item => item.IsSelected).ToList();
            List<ElementId> selectedIds = selected
                .Select(item => item.Id).ToList();

            if (!selectedIds.Any())
            {
                StatusMessage = T("請至少勾選一個標高。", "Select at least one level.");
                return;
            }

            // Target level names, compared ignoring case just like the grid names.
            HashSet<string> existing = new FilteredElementCollector(targetDocument)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .Select(lv => lv.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var conflicts = LevelItems
                .Where(item => item.IsSelected && existing.Contains(item.Name))
                .Select(item => item.Name)
                .ToList();

            // Rename is kept when there are no conflicts, so the handler always gets a defined
            // mode.
            var mode = GridCopyExternalEventHandler.LevelMode.Rename;
            if (conflicts.Any())
            {
                string sample = string.Join("、", conflicts.Take(5));
                string more = conflicts.Count > 5
                    ? T($"\n…以及另外 {conflicts.Count - 5} 個", $"\n...and {conflicts.Count - 5} more")
                    : string.Empty;
                // The dialog is owned by the first open GridCopyWindow; if none is found the owner
                // stays null.
                var dlg = new LevelConflictDialog(T($"以下標高在目標檔已存在：\n{sample}{more}",
                    $"The following levels already exist in target:\n{sample}{more}"))
                {
                    Owner = Application.Current?.Windows.OfType<GridCopyWindow>().FirstOrDefault()
                };
                dlg.ShowDialog();
                // Cancel stops the copy; Overwrite maps to the handler's Overwrite mode and any
                // other choice maps to Rename.
                if (dlg.Result == LevelConflictDialog.Choice.Cancel) return;
                mode = dlg.Result == LevelConflictDialog.Choice.Overwrite
                    ? GridCopyExternalEventHandler.LevelMode.Overwrite
                    : GridCopyExternalEventHandler.LevelMode.Rename;
            }
            eventHandler.LevelConflictMode = mode;

            // None marks this run as a level copy for OnCopyDone's message.
            currentOperation = OperationKind.None;
            IsBusy = true;
            StatusMessage = T("複製開始，請稍候…", "Starting copy, please wait...");
            eventHandler.CurrentAction = GridCopyExternalEventHandler.ActionType.CopyLevels;
            eventHandler.SelectedIds = selectedIds;
            eventHandler.SourceDocument = sourceDocument;
            eventHandler.TargetDocument = targetDocument;
            SafeEvent.RaiseQueued(externalEvent);
        }

        /// <summary>
        /// Lines and arcs get localised names; any other curve type shows its class name, and a
        /// null curve shows "?".
        /// </summary>
        private static string GetCurveTypeName(Curve curve)
        {
            if (curve is Line) return T("直線", "Line");
            if (curve is Arc) return T("圓弧", "Arc");
            return curve?.GetType().Name ?? "?";
        }

        /// <summary>
        /// Passes a null view to the bubble query; any exception from it turns the summary into "?"
        /// instead of stopping the list load.
        /// </summary>
        private static string GetBubbleInfo(Grid grid)
        {
            try
            {
                bool startShown = grid.IsBubbleVisibleInView(DatumEnds.End0, null);
                bool endShown = grid.IsBubbleVisibleInView(DatumEnds.End1, null);
                return T($"起點:{(startShown ? "顯示" : "隱藏")}, 終點:{(endShown ? "顯示" : "隱藏")}",
                         $"S:{(startShown ? "Shown" : "Hidden")}, E:{(endShown ? "Shown" : "Hidden")}");
            }
            catch
            {
                return "?";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raised for stored and derived properties alike, so computed values such as
        /// CurrentSelectedCount refresh when they are named here.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Only IsSelected changes matter; they alter the selected count and the copy button state.
        /// </summary>
        private void OnGridItemPropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GridItem.IsSelected))
            {
                OnPropertyChanged(nameof(GridItems));
                OnPropertyChanged(nameof(CurrentSelectedCount));
            }
        }

        /// <summary>
        /// Level counterpart of OnGridItemPropertyChanged, attached in LoadLevels.
        /// </summary>
        private void OnLevelItemPropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LevelItem.IsSelected))
            {
                OnPropertyChanged(nameof(LevelItems));
                OnPropertyChanged(nameof(CurrentSelectedCount));
            }
        }
    }
}
