/*
 * Holds the state behind the CAD list window: CADInfo entries read from the active document's
 * ImportInstance elements, a filtered view over them driven by SearchText, the highlighted
 * SelectedCAD and a status line. Zoom, find-origin and delete store their target on a handler and
 * raise that handler's Revit ExternalEvent. The handler's OnCompleted later writes its message to
 * StatusMessage, and for delete the list is also reloaded. Opening a linked file happens outside
 * Revit: ResolveOpenableFile locates the file on disk and the shell opens it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FindCAD.Events;
using QUANOVIO.FindCAD.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Data;
using System.Windows.Input;

namespace QUANOVIO.FindCAD.UI
{
    public class FindCADViewModel : INotifyPropertyChanged
    {
        private readonly UIApplication _uiApp;

        // 外部事件
        private readonly DeleteCADExternalEvent _deleteEventHandler;
        private readonly FindOriginExternalEvent _findOriginEventHandler;
        private readonly ZoomToCADExternalEvent _zoomToEventHandler;
        /// <summary>
        /// Each ExternalEvent is created over its matching handler in the constructor. Targets
        /// reach a handler only through the TargetCAD or TargetCADs properties, which are set just
        /// before raising.
        /// </summary>
        private readonly ExternalEvent _deleteEvent;
        private readonly ExternalEvent _findOriginEvent;
        private readonly ExternalEvent _zoomToEvent;

        /// <summary>
        /// The source collection behind CADListView. LoadCADList clears and refills this same
        /// instance instead of replacing it, so the view and its filter stay attached.
        /// </summary>
        private ObservableCollection<CADInfo> _cadList;
        private ICollectionView _cadListView;
        private CADInfo _selectedCAD;
        private string _statusMessage;
        private string _searchText;

        public event PropertyChangedEventHandler PropertyChanged;

        public ICollectionView CADListView
        {
            get { return _cadListView; }
            private set
            {
                _cadListView = value;
                OnPropertyChanged(nameof(CADListView));
            }
        }

        public CADInfo SelectedCAD
        {
            get { return _selectedCAD; }
            set
            {
                _selectedCAD = value;
                OnPropertyChanged(nameof(SelectedCAD));
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                // Refresh reapplies FilterCAD to every item. CADCountText is announced afterwards
                // because its visible count is read from the refreshed view.
                _cadListView?.Refresh();
                OnPropertyChanged(nameof(CADCountText));
            }
        }

        public string CADCountText
        {
            get
            {
                if (_cadList == null) return "";
                int total = _cadList.Count;
                // Counts the items the filtered view yields. Example: with 10 imports and a search
                // matching 3, the text shows 3 of 10. With a blank search only the total is shown.
                int visible = _cadListView?.Cast<object>().Count() ?? total;
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    return QUANOVIO.Shared.Lang.T(
                        $"{visible}/{total} 个",
                        $"{visible}/{total}");
                }
                return QUANOVIO.Shared.Lang.T(
                    $"共 {total} 个",
                    $"Total {total}");
            }
        }

        public ICommand LoadCADListCommand { get; }
        public ICommand ZoomToCADCommand { get; }
        public ICommand FindOriginCommand { get; }
        public ICommand DeleteCADCommand { get; }
        public ICommand ClearSearchCommand { get; }

        public FindCADViewModel(UIApplication uiApp)
        {
            _uiApp = uiApp;

            _deleteEventHandler = new DeleteCADExternalEvent();
            _findOriginEventHandler = new FindOriginExternalEvent();
            _zoomToEventHandler = new ZoomToCADExternalEvent();
            // The zoom handler is also given its own ExternalEvent through SelfEvent. The other
            // two handlers are not given theirs.
            _deleteEvent = QUANOVIO.Shared.SafeEvent.Create(_deleteEventHandler);
            _findOriginEvent = QUANOVIO.Shared.SafeEvent.Create(_findOriginEventHandler);
            _zoomToEvent = QUANOVIO.Shared.SafeEvent.Create(_zoomToEventHandler);
            _zoomToEventHandler.SelfEvent = _zoomToEvent;

            // All three completion callbacks route the handler's message into StatusMessage.
            _deleteEventHandler.OnCompleted += OnDeleteCompleted;
            _zoomToEventHandler.OnCompleted += OnZoomCompleted;
            _findOriginEventHandler.OnCompleted += OnFindOriginCompleted;

            _cadList = new ObservableCollection<CADInfo>();
            // The filter is set on the default view before CADListView is exposed, so bindings see
            // filtering from the start.
            var view = CollectionViewSource.GetDefaultView(_cadList);
            view.Filter = FilterCAD;
            CADListView = view;

            LoadCADListCommand = new RelayCommand(o => LoadCADList());
            // Zoom, find-origin and open need a highlighted row, while delete also accepts checked
            // rows through CanDeleteCAD. These predicates are re-evaluated whenever WPF raises
            // RequerySuggested.
            ZoomToCADCommand = new RelayCommand(o => ZoomToCAD(), _ => SelectedCAD != null);
            FindOriginCommand = new RelayCommand(o => FindOrigin(), _ => SelectedCAD != null);
            DeleteCADCommand = new RelayCommand(_ => DeleteCAD(), _ => CanDeleteCAD());
            ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);
            OpenCADFileCommand = new RelayCommand(o => OpenCADFile(), _ => SelectedCAD != null);
        }

        public ICommand OpenCADFileCommand { get; }

        // 用系统默认程序打开所选 CAD 的链接文件
        private void OpenCADFile()
        {
            var selected = SelectedCAD;
            if (selected == null) return;

            // Only linked imports with a non-blank FilePath can be opened. Non-linked imports stop
            // here with both a status message and a notification.
            if (!selected.IsLinked || string.IsNullOrWhiteSpace(selected.FilePath))
            {
                StatusMessage = QUANOVIO.Shared.Lang.T(
                    "当前导入实例没有链接文件路径，无法打开。",
                    "The selected CAD import has no linked file path and cannot be opened.");
                QUANOVIO.Shared.Msg.Notify(StatusMessage, "FindCAD");
                return;
            }

            var target = ResolveOpenableFile(selected);
            if (target == null)
            {
                StatusMessage = QUANOVIO.Shared.Lang.T(
                    "未找到可打开的 CAD 文件: " + selected.FilePath,
                    "Cannot find the CAD file to open: " + selected.FilePath);
                QUANOVIO.Shared.Msg.Notify(StatusMessage, "FindCAD");
                return;
            }

            try
            {
                // UseShellExecute opens the file with the program associated with its type. When
                // that throws Win32Exception, Explorer is started with the file selected instead,
                // and on that path StatusMessage keeps its previous text.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                StatusMessage = QUANOVIO.Shared.Lang.T(
                    "已使用默认程序打开: " + Path.GetFileName(target),
                    "Opened with the default program: " + Path.GetFileName(target));
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // UseShellExecute 在极少数情况下不可用，退回 explorer 选中文件
                try
                {
                    Process.Start("explorer.exe", "/select,\"" + target + "\"");
                }
                catch (Exception ex2)
                {
                    StatusMessage = QUANOVIO.Shared.Lang.T(
                        "打开失败: " + ex2.Message,
                        "Open failed: " + ex2.Message);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = QUANOVIO.Shared.Lang.T(
                    "打开失败: " + ex.Message,
                    "Open failed: " + ex.Message);
            }
        }

        private bool FilterCAD(object item)
        {
            // A blank or whitespace search shows every row. Otherwise the match is a
            // case-insensitive substring test on Name, so "a" matches "Plan_A".
            if (string.IsNullOrWhiteSpace(SearchText)) return true;
            var cad = item as CADInfo;
            return cad != null && cad.Name.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // 返回删除命令的目标列表：优先返回已勾选项，否则返回高亮行
        private List<CADInfo> GetDeleteTargets()
        {
            // Reads _cadList rather than the filtered view, so rows that are checked but hidden by
            // the search are included too. Checked rows win, and the highlighted row is used only
            // when nothing is checked.
            var checkedList = _cadList.Where(c => c.IsSelected).ToList();
            if (checkedList.Count > 0) return checkedList;
            if (SelectedCAD != null) return new List<CADInfo> { SelectedCAD };
            return new List<CADInfo>();
        }

        // 有勾选项或高亮行时才可删除
        private bool CanDeleteCAD()
        {
            // Mirrors GetDeleteTargets: delete is enabled when any row in the whole list is
            // checked, or when a row is highlighted.
            if (_cadList != null && _cadList.Any(c => c.IsSelected))
            {
                return true;
            }

            return SelectedCAD != null;
        }

        private void LoadCADList()
        {
            try
            {
                var doc = _uiApp.ActiveUIDocument?.Document;
                // With no active document the method returns before clearing, so the previous rows
                // stay.
                if (doc == null) return;

                // Only element instances are collected, not types, and each ImportInstance becomes
                // one CADInfo built against the document.
                _cadList.Clear();
                var collector = new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance))
                    .WhereElementIsNotElementType();
                foreach (ImportInstance imp in collector)
                {
                    _cadList.Add(new CADInfo(imp, doc));
                }

                StatusMessage = QUANOVIO.Shared.Lang.T(
                    $"{_cadList.Count} 个 CAD 导入实例",
                    $"{_cadList.Count} CAD import instances");
                // Adding items does not notify CADCountText, so it is raised here by hand.
                OnPropertyChanged(nameof(CADCountText));
            }
            catch (Exception ex)
            {
                StatusMessage = QUANOVIO.Shared.Lang.T(
                    $"加载失败: {ex.Message}",
                    $"Load failed: {ex.Message}");
            }
        }

        private void ZoomToCAD()
        {
            if (SelectedCAD == null) return;
            // The target is stored on the handler before the event is raised, because the handler
            // reads TargetCAD when Revit executes the event, not at this point.
            _zoomToEventHandler.TargetCAD = SelectedCAD;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(_zoomToEvent);
        }

        // 解析 CAD 的实际本地路径（供"打开"使用）
        // 1) 依次尝试链接路径、存储路径，以及相对存储路径按宿主目录展开后的完整路径
        // 2) 以上都不存在时，在这些路径所在目录及宿主目录中按相同文件名兜底查找
        private static string ResolveOpenableFile(CADInfo cad)
        {
            // 把候选路径按"原文 / NFC归一化 / NFD归一化"各铺一遍，解决中文路径的 Unicode 归一化问题
            var pathsTested = new System.Collections.Generic.List<string>();
            // Candidates are kept in the order they are added. Blank values are dropped, and each
            // kept value is trimmed of surrounding whitespace and then of double quotes, so a
            // quoted path loses its quotes.
            Action<string> AddCandidate = delegate(string p)
            {
                if (!string.IsNullOrWhiteSpace(p)) pathsTested.Add(p.Trim().Trim('"'));
            };
            AddCandidate(cad.FilePath);
            AddCandidate(cad.StoredPath);
            // A relative StoredPath is resolved against HostDir; for example xref\a.dwg with
            // HostDir C:\p adds C:\p\xref\a.dwg. If GetFullPath throws on the combined text, that
            // candidate is simply skipped.
            if (!string.IsNullOrWhiteSpace(cad.StoredPath) && !string.IsNullOrEmpty(cad.HostDir)
                && !Path.IsPathRooted(cad.StoredPath.Trim()))
            {
                try { AddCandidate(Path.GetFullPath(Path.Combine(cad.HostDir, cad.StoredPath.Trim()))); }
                catch { }
            }

            // The loop iterates over a snapshot because AddCandidate appends to pathsTested during
            // it. Each path gets its NFC and NFD forms appended, so 3 candidates become 9 entries,
            // duplicates included.
            foreach (var p in pathsTested.ToList())
            {
                try
                {
                    AddCandidate(p.Normalize(NormalizationForm.FormC));
                    AddCandidate(p.Normalize(NormalizationForm.FormD));
                }
                catch { }
            }

            // The first existing candidate wins. FilePath is therefore preferred over StoredPath
            // and the resolved relative path, and exact text is tried before the normalized forms.
            foreach (var p in pathsTested)
            {
                try { if (File.Exists(p)) return p; } catch { }
            }

            // 文件不存在：从所在目录里按相同文件名（不分大小写、Unicode 归一化后对比）兜底查找一次
            string fileName = null;
            // The fallback file name comes only from the first candidate, which is FilePath
            // whenever FilePath is non-blank.
            try { fileName = Path.GetFileName(pathsTested.FirstOrDefault() ?? ""); } catch { }
            if (string.IsNullOrEmpty(fileName)) return null;

            var fileNameNorm = fileName.Normalize(NormalizationForm.FormC);
            var dirsToSearch = new System.Collections.Generic.List<string>();
            foreach (var p in pathsTested)
            {
                try
                {
                    string d = Path.GetDirectoryName(p);
                    if (!string.IsNullOrEmpty(d)) dirsToSearch.Add(d);
                }
                catch { }
            }
            // HostDir is searched last. Directories are de-duplicated ignoring case, and missing
            // directories are skipped, as are any that throw while being read.
            if (!string.IsNullOrEmpty(cad.HostDir)) dirsToSearch.Add(cad.HostDir);

            foreach (var dir in dirsToSearch.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (var file in Directory.EnumerateFiles(dir))
                    {
                        // Names are compared after NFC normalization and ignoring case, so a file
                        // whose name is stored in decomposed form on disk still matches.
                        if (string.Equals(Path.GetFileName(file).Normalize(NormalizationForm.FormC),
                                          fileNameNorm, StringComparison.OrdinalIgnoreCase))
                            return file;
                    }
                }
                catch { }
            }
            // Null means no candidate existed and no directory held a file with the same name;
            // OpenCADFile reports this to the user.
            return null;
        }

        private void FindOrigin()
        {
            if (SelectedCAD == null) return;
            _findOriginEventHandler.TargetCAD = SelectedCAD;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(_findOriginEvent);
        }

        private void DeleteCAD()
        {
            var targets = GetDeleteTargets();
            if (targets.Count == 0)
            {
                StatusMessage = QUANOVIO.Shared.Lang.T("请先选择要删除的CAD", "Select a CAD instance to delete first");
                return;
            }
            // All targets are handed to the handler as one list and sent with a single raise. The
            // result comes back through OnDeleteCompleted.
            _deleteEventHandler.TargetCADs = targets;
            QUANOVIO.Shared.SafeEvent.RaiseQueued(_deleteEvent);
        }

        private void OnDeleteCompleted(object sender, string message)
        {
            StatusMessage = message;
            // The list is reloaded so that rows for deleted elements disappear; every row is then
            // rebuilt as a new CADInfo.
            LoadCADList();
            QUANOVIO.Shared.Msg.Notify(message, "FindCAD");
        }

        /// <summary>
        /// Zoom and find-origin leave the list unchanged, so only the status text is updated.
        /// </summary>
        private void OnZoomCompleted(object sender, string message)
        {
            StatusMessage = message;
        }

        private void OnFindOriginCompleted(object sender, string message)
        {
            StatusMessage = message;
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// A null predicate means the command can always execute, as with LoadCADListCommand and
        /// ClearSearchCommand.
        /// </summary>
        public bool CanExecute(object p) => _canExecute?.Invoke(p) ?? true;
        public void Execute(object p) => _execute(p);

        /// <summary>
        /// Bound to CommandManager.RequerySuggested, so WPF re-checks CanExecute after input and
        /// focus changes without the view model raising anything itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
