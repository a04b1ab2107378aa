/*
 * Keeps a list of Revit files and runs detach or purge batches on the selected ones through two
 * Revit external events. The list is filled by a folder scan, by a file picker, or at construction
 * from an interrupted split run. Detach and Purge check the output folder and network
 * reachability, confirm output collisions, start a split plan, copy the settings into their
 * handler and raise its event. The handlers report back through shared callbacks that run on the
 * captured dispatcher. On completion the code either queues the next split batch or ends the run,
 * closes the progress popup and shows a summary, driven by currentQueue, currentQueueIndex, the
 * two split plans and progressWindow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using App.Failures;
using CheckBoxSelection;
using QUANOVIO.FilterPlus.ViewModels;
using QUANOVIO.AutoDetach.Handlers;
using QUANOVIO.AutoDetach.Models;
using QUANOVIO.Shared;
using Autodesk.Revit.UI;

namespace QUANOVIO.AutoDetach.ViewModels
{
    public class AutoDetachViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Captured when the object is built, so the view model must be constructed on the UI
        /// thread; every Invoke and DoEvents below targets this dispatcher, whatever thread a
        /// handler callback arrives on.
        /// </summary>
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        // --- Settings ---
        private string scanFolder = string.Empty;
        private string outputFolder = string.Empty;

        private bool discardWorksets = true;
        private bool removeLinks = false;
        private bool removeCadLinks = false;
        private bool auditOnOpen = false;
        private bool purgeAfterDetach = false;
        private bool deepPurge = false;
        /// <summary>
        /// Static, so every instance of the view model shares this value, and it carries over to
        /// the next instance created in the same process.
        /// </summary>
        private static bool forceDetach = false;
        private bool latestPerFolder = false;
        private readonly UIApplication uiApplication;
        /// <summary>
        /// Each handler is paired with its own external event from SafeEvent.Create; the handler's
        /// public fields are set before the event is raised, and the handler reads them when the
        /// event runs.
        /// </summary>
        private readonly ExternalEvent detachEvent;
        private readonly DetachFilesHandler detachHandler;
        private readonly ExternalEvent purgeEvent;
        private readonly PurgeFilesHandler purgeHandler;
        // --- State ---
        private bool isBusy = false;
        private string currentOperation = string.Empty;
        private int progress = 0;
        private int progressMax = 1;
        /// <summary>
        /// Paths of the running detach batch. Null means no detach run is in progress, and
        /// UpdateFileStatus relies on that to decide whether a Done report counts toward
        /// activeSplitPlan.
        /// </summary>
        private List<string> currentQueue;
        /// <summary>
        /// Index of the first path in currentQueue not yet handed to the handler;
        /// ProcessDetachQueue hands over the whole remainder at once and moves it to the end.
        /// </summary>
        private int currentQueueIndex = 0;
        /// <summary>
        /// Split plan for the detach run. purgeSplitPlan plays the same role for purge, and both
        /// receive MarkDone calls from UpdateFileStatus.
        /// </summary>
        private SplitPlan activeSplitPlan;
        private SplitPlan purgeSplitPlan;
        private readonly RelayCommand browseScanFolderCommand;
        private readonly RelayCommand browseOutputFolderCommand;
        private readonly RelayCommand scanFolderCommand;
        private readonly RelayCommand addFilesCommand;
        private readonly RelayCommand clearListCommand;
        private readonly RelayCommand selectAllCommand;
        private readonly RelayCommand deselectAllCommand;
        private readonly RelayCommand detachCommand;
        private readonly RelayCommand purgeCommand;
        private readonly RelayCommand clearLogCommand;
        private readonly RelayCommand openOutputFolderCommand;
        // Popup for the current batch.
        private ProgressWindow progressWindow;

        // --- Logic ---
        private readonly ObservableCollection<RevitFileItem> fileList = new ObservableCollection<RevitFileItem>();
        /// <summary>
        /// Grows by one timestamped line per AppendLog call until ClearLog empties it.
        /// </summary>
        private string logText = string.Empty;

        // --- Properties ---
        public ObservableCollection<RevitFileItem> FileList
        {
            get { return fileList; }
        }

        public string LogText
        {
            get { return logText; }
            set { logText = value; OnPropertyChanged(nameof(LogText)); }
        }

        public string ScanFolder
        {
            get { return scanFolder; }
            set { scanFolder = value; OnPropertyChanged(nameof(ScanFolder)); }
        }

        public string OutputFolder
        {
            get { return outputFolder; }
            set { outputFolder = value; OnPropertyChanged(nameof(OutputFolder)); }
        }

        public bool LatestPerFolder
        {
            get { return latestPerFolder; }
            set { latestPerFolder = value; OnPropertyChanged(nameof(LatestPerFolder)); }
        }

        public bool DiscardWorksets
        {
            get { return discardWorksets; }
            set { discardWorksets = value; OnPropertyChanged(nameof(DiscardWorksets)); }
        }

        public bool RemoveLinks
        {
            get { return removeLinks; }
            set { removeLinks = value; OnPropertyChanged(nameof(RemoveLinks)); }
        }

        public bool RemoveCadLinks
        {
            get { return removeCadLinks; }
            set { removeCadLinks = value; OnPropertyChanged(nameof(RemoveCadLinks)); }
        }

        public bool AuditOnOpen
        {
            get { return auditOnOpen; }
            set { auditOnOpen = value; OnPropertyChanged(nameof(AuditOnOpen)); }
        }

        public bool PurgeAfterDetach
        {
            get { return purgeAfterDetach; }
            set { purgeAfterDetach = value; OnPropertyChanged(nameof(PurgeAfterDetach)); }
        }

        public bool DeepPurge
        {
            get { return deepPurge; }
            set { deepPurge = value; OnPropertyChanged(nameof(DeepPurge)); }
        }

        public bool ForceDetach
        {
            get { return forceDetach; }
            set { forceDetach = value; OnPropertyChanged(nameof(ForceDetach)); }
        }

        public bool IsBusy
        {
            get { return isBusy; }
            // IsNotBusy is derived from isBusy, so its change is raised here as well; otherwise
            // bindings to it would keep the old value.
            set { isBusy = value; OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(IsNotBusy)); }
        }

        public bool IsNotBusy => !isBusy;

        public string CurrentOperation
        {
            get { return currentOperation; }
            set { currentOperation = value; OnPropertyChanged(nameof(CurrentOperation)); }
        }

        public int Progress
        {
            get { return progress; }
            set { progress = value; OnPropertyChanged(nameof(Progress)); OnPropertyChanged(nameof(ProgressPercent)); }
        }

        public int ProgressMax
        {
            get { return progressMax; }
            set { progressMax = value; OnPropertyChanged(nameof(ProgressMax)); OnPropertyChanged(nameof(ProgressPercent)); }
        }

        public string ProgressPercent
        {
            get
            {
                // The zero guard avoids a division by zero. Otherwise the ratio is truncated, not
                // rounded: Progress 3 of ProgressMax 8 gives 37.5, and the cast yields "37%".
                if (ProgressMax != 0)
                    return ((int)((double)Progress / ProgressMax * 100)) + "%";
                return "0%";
            }
        }

        public int SelectedCount
        {
            // Counted on every read, so the cost grows with the list; RaiseCountsChanged is what
            // tells bindings to read it again.
            get { return FileList.Count(x => x.IsSelected); }
        }

        public int TotalCount
        {
            get { return FileList.Count; }
        }

        public RelayCommand BrowseScanFolderCommand
        {
            get { return browseScanFolderCommand; }
        }

        public RelayCommand BrowseOutputFolderCommand
        {
            get { return browseOutputFolderCommand; }
        }

        public RelayCommand ScanFolderCommand
        {
            get { return scanFolderCommand; }
        }

        public RelayCommand AddFilesCommand
        {
            get { return addFilesCommand; }
        }

        public RelayCommand ClearListCommand
        {
            get { return clearListCommand; }
        }

        public RelayCommand SelectAllCommand
        {
            get { return selectAllCommand; }
        }

        public RelayCommand DeselectAllCommand
        {
            get { return deselectAllCommand; }
        }

        public RelayCommand DetachCommand
        {
            get { return detachCommand; }
        }

        public RelayCommand PurgeCommand
        {
            get { return purgeCommand; }
        }

        public RelayCommand ClearLogCommand
        {
            get { return clearLogCommand; }
        }

        public RelayCommand OpenOutputFolderCommand
        {
            get { return openOutputFolderCommand; }
        }

        // --- Constructor ---
        public AutoDetachViewModel(UIApplication uiApp)
        {
            // Wires both handlers, builds the commands, hooks list changes and then tries to
            // restore an interrupted split run. The steps are in this order so the restored items
            // get their hooks and counts.
            uiApplication = uiApp;

            detachHandler = new DetachFilesHandler();
            detachEvent = SafeEvent.Create(detachHandler);

            purgeHandler = new PurgeFilesHandler();
            purgeEvent = SafeEvent.Create(purgeHandler);

            // Callbacks
            detachHandler.OnFileProgress = UpdateFileStatus;
            detachHandler.OnLog = AppendLog;
            detachHandler.OnCompleted = OnDetachCompleted;

            purgeHandler.OnFileProgress = UpdateFileStatus;
            purgeHandler.OnLog = AppendLog;
            purgeHandler.OnCompleted = OnPurgeCompleted;

            // Commands
            browseScanFolderCommand = new RelayCommand(BrowseScanFolder);
            browseOutputFolderCommand = new RelayCommand(BrowseOutputFolder);
            // Commands that take a second delegate use it as their can-execute check; the others
            // are always enabled.
            scanFolderCommand = new RelayCommand(ScanFolderFiles, CanScan);
            addFilesCommand = new RelayCommand(AddFiles, CanAddFiles);
            clearListCommand = new RelayCommand(ClearList, CanClearList);
            selectAllCommand = new RelayCommand(SelectAll);
            deselectAllCommand = new RelayCommand(DeselectAll);
            detachCommand = new RelayCommand(Detach, CanDetach);
            purgeCommand = new RelayCommand(Purge, CanPurge);
            clearLogCommand = new RelayCommand(ClearLog);
            openOutputFolderCommand = new RelayCommand(OpenOutputFolder, CanOpenOutputFolder);

            // Subscribed before the resume block below, so items restored there get their
            // PropertyChanged hook and trigger the count notifications.
            FileList.CollectionChanged += OnFileListChanged;

            // Rebuild the list from an interrupted split run, if any.
            try
            {
                // The detach key is checked first, so if both kinds report a resumable run, the
                // detach one is restored and the purge one is not.
                string active = SplitRun.IsResuming(Resources.Strings.GI()) ? Resources.Strings.GI()
                              : SplitRun.IsResuming(Resources.Strings.apv()) ? Resources.Strings.apv() : null;
                if (active != null)
                {
                    var plan = SplitRun.Load(active, Resources.Strings.p());
                    if (plan != null)
                    {
                        foreach (var item in plan.Items)
                        {
                            // Files that no longer exist are dropped silently. Restored items come
                            // back selected, so a follow-up Detach or Purge picks them up at once.
                            if (!File.Exists(item.Path)) continue;
                            GetFileInfo(item.Path, out bool central, out string sizeText);
                            FileList.Add(new RevitFileItem
                            {
                                FilePath = item.Path,
                                FileSizeText = sizeText,
                                IsCentralFile = central,
                                IsSelected = true
                            });
                        }
                    }
                    // The log line is written only when at least one file was restored; any
                    // exception in this block is swallowed so that a broken resume state never
                    // stops the constructor.
                    if (FileList.Count > 0)
                        AppendLog(Lang.T(Resources.Strings.apW() + FileList.Count + Resources.Strings.apw(),
                                 Resources.Strings.apX() + FileList.Count + Resources.Strings.apx()));
                }
            }
            catch { }
        }

        /// <summary>
        /// Keeps exactly the items in the list subscribed: removed items are unhooked and added
        /// items hooked, then the count notifications are raised for any change.
        /// </summary>
        private void OnFileListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (RevitFileItem oldItem in e.OldItems)
                {
                    oldItem.PropertyChanged -= OnFileItemPropertyChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (RevitFileItem newItem in e.NewItems)
                {
                    newItem.PropertyChanged += OnFileItemPropertyChanged;
                }
            }
            RaiseCountsChanged();
        }

        private void OnFileItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the one property named by this resource string refreshes the counts and
            // requeries command state, which keeps Detach and Purge enablement in step with
            // per-item selection.
            if (e.PropertyName == Resources.Strings.apY())
            {
                RaiseCountsChanged();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // --- Command Handlers ---
        private void BrowseScanFolder()
        {
            // PickFolder returns null on cancel, so the current folder is kept unless the user
            // confirms a new one.
            string folder = PickFolder(Lang.T(Resources.Strings.aQG(), Resources.Strings.aQg()), ScanFolder);
            if (!string.IsNullOrEmpty(folder))
                ScanFolder = folder;
        }

        private void BrowseOutputFolder()
        {
            string folder = PickFolder(Lang.T(Resources.Strings.aQH(), Resources.Strings.aQh()), OutputFolder);
            if (!string.IsNullOrEmpty(folder))
                OutputFolder = folder;
        }

        /// <summary>
        /// Re-scans ScanFolder without losing the user's choices. It records each listed path's
        /// selection, drops the items under the scan root, scans on a worker thread, then re-adds
        /// what it found. A previously listed path gets its old selection back; only unseen paths
        /// count as new. Example: A (selected) and B (unselected) under the root and C elsewhere;
        /// the scan finds A, B and D. A returns selected, B unselected, C stays, and newCount is 1.
        /// </summary>
        private async void ScanFolderFiles()
        {
            if (!Directory.Exists(ScanFolder))
            {
                Msg.Notify(Lang.T(Resources.Strings.cDB(), Resources.Strings.cDb()), Lang.T(Resources.Strings.aV(), Resources.Strings.av()), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            IsBusy = true;
            CurrentOperation = Lang.T(Resources.Strings.cDC(), Resources.Strings.cDc());
            int newCount = 0;

            // Trailing separators are trimmed before the resource suffix is appended, so the
            // prefix is the same whether ScanFolder ends in a separator or not.
            string scanRootPrefix = ScanFolder.TrimEnd('\\', '/') + Resources.Strings.aA();
            // Keys compare case-insensitively, matching how paths are compared everywhere else in
            // this class.
            Dictionary<string, bool> selectionByPath = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in FileList)
            {
                selectionByPath[item.FilePath] = item.IsSelected;
            }

            foreach (var item in FileList.Where(x => x.FilePath.StartsWith(scanRootPrefix, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                FileList.Remove(item);
            }

            // Built after the removal, so it holds only items outside the scan root; found paths
            // that match one of them are not added twice.
            HashSet<string> existing = FileList.Select(x => x.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Copied to a local before Task.Run so that the worker reads one fixed value, even if
            // the checkbox changes during the scan.
            bool latestOnly = latestPerFolder;

            // FileList is not touched inside the worker; the found items are returned and added
            // after the await, back on the calling context.
            var items = await Task.Run(() =>
            {
                var fresh = new List<RevitFileItem>();
                IEnumerable<string> candidates = SafeScan.FilesWithProgress(ScanFolder, Resources.Strings.aoQ());
                if (latestOnly)
                    candidates = PerFolder.Latest(candidates);
                foreach (string fp in candidates)
                {
                    if (existing.Contains(fp)) continue;
                    GetFileInfo(fp, out bool central, out string sizeText);
                    string folder = Path.GetDirectoryName(fp) ?? string.Empty;
                    // Sub-folder relative to the scan root. For ScanFolder C:\Proj\ and file
                    // C:\Proj\A\B\x.rvt, folder is C:\Proj\A\B, prefix is C:\Proj and rel is
                    // "A\B"; a file directly in the root gives "". A folder outside the prefix is
                    // kept whole.
                    string prefix = ScanFolder.TrimEnd('\\', '/');
                    string rel = folder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                               ? folder.Substring(prefix.Length).TrimStart('\\', '/') : folder;
                    fresh.Add(new RevitFileItem
                    {
                        FilePath = fp,
                        FileSizeText = sizeText,
                        IsCentralFile = central,
                        SubFolder = rel
                    });
                }
                return fresh;
            });

            // Items are added one by one so that each Add goes through OnFileListChanged and gets
            // its PropertyChanged hook.
            foreach (var file in items)
            {
                if (selectionByPath.TryGetValue(file.FilePath, out bool wasSelected))
                    file.IsSelected = wasSelected;
                else
                    newCount++;
                FileList.Add(file);
            }

            RaiseCountsChanged();
            IsBusy = false;
            CurrentOperation = string.Empty;
            AppendLog(Lang.T(Resources.Strings.cDD() + items.Count + Resources.Strings.cDd() + newCount + Resources.Strings.cDE()
                            + FileList.Count + Resources.Strings.air(),
                            Resources.Strings.cDe() + items.Count + Resources.Strings.cDF() + newCount + Resources.Strings.cDf()
                            + FileList.Count + Resources.Strings.bhp()));
        }

        /// <summary>
        /// Adds picked files that are not already listed, compared case-insensitively. The picker
        /// opens in the scan folder, or on the desktop when none is set.
        /// </summary>
        private void AddFiles()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = Lang.T(Resources.Strings.aQI(), Resources.Strings.aQi());
            dialog.Filter = Lang.T(Resources.Strings.aQJ(), Resources.Strings.aQj());
            dialog.Multiselect = true;
            dialog.InitialDirectory = string.IsNullOrEmpty(ScanFolder) ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop) : ScanFolder;
            if (!dialog.ShowDialog().GetValueOrDefault())
                return;

            HashSet<string> existing = FileList.Select(x => x.FilePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            int added = 0;
            foreach (string fp in dialog.FileNames)
            {
                if (existing.Contains(fp)) continue;
                GetFileInfo(fp, out bool central, out string sizeText);
                string folder = Path.GetDirectoryName(fp) ?? string.Empty;
                string prefix = scanFolder.TrimEnd('\\', '/');
                // Unlike the folder scan, a file outside the scan folder, or picked while no scan
                // folder is set, gets an empty SubFolder rather than its full directory. Example:
                // with no scan folder, prefix is "" and rel is "".
                string rel = !string.IsNullOrEmpty(prefix) && folder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                           ? folder.Substring(prefix.Length).TrimStart('\\', '/') : string.Empty;
                FileList.Add(new RevitFileItem
                {
                    FilePath = fp,
                    FileSizeText = sizeText,
                    IsCentralFile = central,
                    SubFolder = rel
                });
                added++;
            }

            RaiseCountsChanged();
            AppendLog(added + Resources.Strings.aQK() + FileList.Count + Resources.Strings.air());
        }

        /// <summary>
        /// The input is copied with ToList first, so a caller can pass a query over FileList itself
        /// without changing the collection while it is being enumerated. Null is ignored.
        /// </summary>
        public void RemoveItems(IEnumerable<RevitFileItem> items)
        {
            if (items == null)
                return;
            foreach (var item in items.ToList())
            {
                FileList.Remove(item);
            }
            RaiseCountsChanged();
        }

        private void ClearList()
        {
            FileList.Clear();
            RaiseCountsChanged();
        }

        /// <summary>
        /// Goes through the default collection view, so only items that the current view filter
        /// shows are changed; all items are used if there is no view. Each change also fires the
        /// item's own count refresh, and the final call covers an empty view.
        /// </summary>
        private void SetAllSelected(bool selected)
        {
            var view = CollectionViewSource.GetDefaultView(FileList);
            foreach (RevitFileItem item in view?.Cast<RevitFileItem>().ToList() ?? fileList.ToList())
            {
                item.IsSelected = selected;
            }
            RaiseCountsChanged();
        }

        /// <summary>
        /// Checks run in this order: output folder set, network paths reachable, output folder
        /// created, something selected, collisions confirmed, split plan accepted. Any failure
        /// returns before state changes, so the run is never left half started.
        /// </summary>
        private void Detach()
        {
            if (string.IsNullOrEmpty(OutputFolder)) {
                Msg.Notify(Lang.T(Resources.Strings.aQk(), Resources.Strings.aQL()), Lang.T(Resources.Strings.aQl(), Resources.Strings.aQM()), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reachability is checked before the folder is created, so an unreachable share is
            // reported as such rather than as a creation failure.
            if (!CheckNetworkPaths()) return;

            if (!Directory.Exists(OutputFolder)) {
                try { Directory.CreateDirectory(OutputFolder); }
                catch {
                    Msg.Notify(Lang.T(Resources.Strings.aQm(), Resources.Strings.aQN()), Lang.T(Resources.Strings.aV(), Resources.Strings.av()), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            var itemsToProcess = FileList.Where(x => x.IsSelected).ToList();
            // Returns silently, since CanDetach normally keeps the command disabled when nothing
            // is selected.
            if (itemsToProcess.Count == 0) return;

            var collisionAction = ConfirmCollisions(itemsToProcess, Resources.Strings.aQn(), Lang.T(Resources.Strings.aQO(), Resources.Strings.aQo()), false);
            if (collisionAction == FileCollisionAction.Cancel) return;

            List<KeyValuePair<string, string>> batchNames = itemsToProcess.Select(x => {
                return new KeyValuePair<string, string>(x.FilePath, x.FileName);
            }).ToList();
            // Begin may narrow the run to a subset: expected holds the paths for this batch, null
            // keeps every selected item, and aborted ends the command without starting anything.
            activeSplitPlan = SplitRun.Begin(Resources.Strings.GI(), Lang.T(Resources.Strings.aQP(), Resources.Strings.aQp()), Resources.Strings.GE(), Resources.Strings.p(), Resources.Strings.p(), batchNames, out HashSet<string> expected, out bool aborted);
            if (aborted) return;

            if (expected != null)
                itemsToProcess = itemsToProcess.Where(x => expected.Contains(x.FilePath)).ToList();

            foreach (var item in itemsToProcess) {
                item.Status = FileStatus.Waiting;
            }
            IsBusy = true;
            Progress = 0;
            ProgressMax = itemsToProcess.Count;
            CurrentOperation = Lang.T(Resources.Strings.aQQ(), Resources.Strings.aQq());

            // Settings are copied into the handler here, because the handler reads them when the
            // event runs, not when the checkboxes change.
            detachHandler.OutputFolder = OutputFolder;
            detachHandler.DiscardWorksets = DiscardWorksets;
            detachHandler.RemoveRevitLinks = RemoveLinks;
            detachHandler.RemoveCadLinks = RemoveCadLinks;
            detachHandler.AuditOnOpen = AuditOnOpen;
            detachHandler.PurgeAfterDetach = PurgeAfterDetach;
            detachHandler.DeepPurge = DeepPurge;
            detachHandler.ForceDetach = ForceDetach;
            detachHandler.CollisionAction = collisionAction;
            // Clears any abort left over from an earlier run; otherwise the Aborted check at the
            // top of ProcessDetachQueue would end this run before it starts.
            detachHandler.ResetAbort();

            currentQueue = itemsToProcess.Select(x => x.FilePath).ToList();
            currentQueueIndex = 0;

            OpenProgressPopup(Lang.T(Resources.Strings.aQO(), Resources.Strings.aQo()), currentQueue.Count, currentQueue);

            AppendLog(Resources.Strings.aC() + new string('─', 40));
            AppendLog(Lang.T(Resources.Strings.aQR() + DateTime.Now.ToString(Resources.Strings.aQr()) + Resources.Strings.aQS() + currentQueue.Count + Resources.Strings.Tb(),
                             Resources.Strings.aQs() + DateTime.Now.ToString(Resources.Strings.aQr()) + Resources.Strings.Cu() + currentQueue.Count + Resources.Strings.aQT()));
            // First step of the queue; later steps come from OnDetachCompleted each time the
            // handler finishes a batch.
            ProcessDetachQueue();
        }

        private void ShowSummary(List<string> filePaths, string operationName)
        {
            try
            {
                // With a path list, the summary covers exactly those items, matched
                // case-insensitively; with null, it falls back to the items currently selected.
                List<RevitFileItem> items = filePaths != null
                    ? FileList.Where(x => filePaths.Any(p => string.Equals(p, x.FilePath, StringComparison.OrdinalIgnoreCase))).ToList()
                    : FileList.Where(x => x.IsSelected).ToList();
                int done = items.Count(x => x.Status == FileStatus.Done);
                int errors = items.Count(x => x.Status == FileStatus.Error);
                int skipped = items.Count(x => x.Status == FileStatus.Skipped);

                string text = operationName + Resources.Strings.aQt() + done + Resources.Strings.aQU() + errors + Resources.Strings.Tb()
                            + (skipped <= 0 ? Resources.Strings.p() : Resources.Strings.aQu() + skipped + Resources.Strings.Tb());
                string altText = operationName + Resources.Strings.aQV() + done + Resources.Strings.aQv() + errors
                               + (skipped <= 0 ? Resources.Strings.p() : Resources.Strings.aQW() + skipped);
                string message = Lang.T(text, altText);

                // When ShutdownAfter is armed, the error lines go to FinishLater and no dialog is
                // shown, so an unattended run is never blocked by a message box.
                if (ShutdownAfter.Armed)
                {
                    ShutdownAfter.FinishLater(Resources.Strings.aQw() + operationName,
                        items.Where(x => x.Status == FileStatus.Error)
                             .Select(x => Resources.Strings.ali() + x.FileName + (string.IsNullOrEmpty(x.StatusMessage) ? Resources.Strings.p() : Resources.Strings.oZ() + x.StatusMessage))
                             .ToList(), false);
                    return;
                }

                // At most 10 failed file names are listed in the dialog; the counts above still
                // include every error.
                var failed = items.Where(x => x.Status == FileStatus.Error).Take(10).ToList();
                if (failed.Count > 0)
                    message = message + Lang.T(Resources.Strings.aQX(), Resources.Strings.aQx()) + string.Join(Resources.Strings.aC(), failed.Select(x => Resources.Strings.bJ() + x.FileName));

                Msg.Notify(message, Resources.Strings.iJ());
            }
            catch { }
        }

        /// <summary>
        /// Any earlier popup is closed first, so only one exists. Both handlers get the same popup
        /// with a zero base and the batch total, because either kind of run may use it.
        /// </summary>
        private void OpenProgressPopup(string title, int total, IList<string> filePaths = null)
        {
            CloseProgressPopup();
            progressWindow = ProgressWindow.Create(title, true, null, true);
            try
            {
                if (filePaths != null && filePaths.Count > 0)
                    progressWindow.ShowFiles(filePaths.Select(x => new KeyValuePair<string, string>(x, Path.GetFileName(x))).ToList(), null);
            }
            catch { }
            detachHandler.Popup = progressWindow;
            detachHandler.PopupDoneBase = 0;
            detachHandler.PopupTotal = total;
            purgeHandler.Popup = progressWindow;
            purgeHandler.PopupDoneBase = 0;
            purgeHandler.PopupTotal = total;
        }

        private void CloseProgressPopup()
        {
            // The handlers are detached from the popup first, and the field is cleared before
            // Dispose, so neither they nor a re-entrant call touch a popup that is being disposed.
            detachHandler.Popup = null;
            purgeHandler.Popup = null;
            ProgressWindow popup = progressWindow;
            progressWindow = null;
            try { popup?.Dispose(); } catch { }
        }

        private bool HandlePopupCancel(string operationName)
        {
            ProgressWindow popup = progressWindow;
            // Returns false, with no side effects, unless a popup exists and the user cancelled
            // it; true tells the caller the run has already been wound down.
            if (popup == null || !popup.IsCancelled) return false;
            ShutdownAfter.FinishLater(null, null, true);
            string undo = null;
            // The label is read before CloseProgressPopup, because the popup is disposed there; a
            // failure only leaves the label out.
            try { undo = popup.Undo.GetLocalizedLabel(null); } catch { }
            CloseProgressPopup();
            CurrentOperation = Lang.T(operationName + Resources.Strings.aQY(), operationName + Resources.Strings.aQy());
            AppendLog(Lang.T(Resources.Strings.r() + operationName + Resources.Strings.aQZ(), Resources.Strings.r() + operationName + Resources.Strings.aQz()) + (string.IsNullOrEmpty(undo) ? Resources.Strings.p() : Resources.Strings.gI() + undo));
            if (!string.IsNullOrEmpty(undo)) Msg.Notify(undo, Resources.Strings.iJ());
            return true;
        }

        /// <summary>
        /// Steps the detach run and is called again after each handler completion. The checks run
        /// in order: handler abort, popup cancel, queue finished (continue the split plan or end),
        /// otherwise hand the rest of the queue to the handler.
        /// </summary>
        private void ProcessDetachQueue()
        {
            if (currentQueue != null && detachHandler.Aborted) {
                HandleDetachAbort();
                return;
            }
            if (currentQueue != null && progressWindow != null && progressWindow.IsCancelled)
            {
                // Every path from currentQueueIndex to the end is marked Skipped with a cancel
                // message before the run state is cleared.
                for (int i = currentQueueIndex; i < currentQueue.Count; i++) {
                    RevitFileItem item = FileList.FirstOrDefault(x => string.Equals(x.FilePath, currentQueue[i], StringComparison.OrdinalIgnoreCase));
                    if (item != null) {
                        item.Status = FileStatus.Skipped;
                        item.StatusMessage = Lang.T(Resources.Strings.ank(), Resources.Strings.anL());
                    }
                }
                currentQueue = null;
                activeSplitPlan = null;
                SplitRun.EndActive();
                IsBusy = false;
                HandlePopupCancel(Lang.T(Resources.Strings.aQO(), Resources.Strings.aQo()));
                return;
            }

            if (currentQueue == null || currentQueueIndex >= currentQueue.Count)
            {
                // Batch done: continue a split run or finish.

                var finished = currentQueue;
                currentQueue = null;

                SplitPlan plan = activeSplitPlan;
                if (plan != null && finished != null)
                {
                    // Continue with remaining items queues the next batch; Later only logs how
                    // many remain; any other result, or Continue with nothing left in the list,
                    // falls through to finish the run.
                    SplitNext next = SplitRun.AfterBatch(plan, false);
                    if (next == SplitNext.Continue)
                    {
                        HashSet<string> upcoming = SplitRun.RemainingSet(plan);
                        var remainingItems = FileList.Where(x => upcoming.Contains(x.FilePath)).ToList();
                        if (remainingItems.Count > 0)
                        {
                            foreach (var item in remainingItems)
                            {
                                item.Status = FileStatus.Waiting;
                                // Remaining items are re-selected as well as set to Waiting.
                                item.IsSelected = true;
                            }
                            currentQueue = remainingItems.Select(x => x.FilePath).ToList();
                            currentQueueIndex = 0;

                            Progress = 0;
                            ProgressMax = remainingItems.Count;
                            if (progressWindow != null) { detachHandler.PopupDoneBase = 0; detachHandler.PopupTotal = remainingItems.Count; }

                            AppendLog(Lang.T(Resources.Strings.aqA() + remainingItems.Count + Resources.Strings.Tb(),
                                     Resources.Strings.aqa() + remainingItems.Count + Resources.Strings.aqB()));

                            // The recursive call sees a non-empty queue at index 0, so it goes
                            // straight to dispatching the new batch.
                            ProcessDetachQueue();
                            return;
                        }
                    }
                    else if (next == SplitNext.Later)
                    {
                        AppendLog(Lang.T(Resources.Strings.aqb() + plan.Remaining + Resources.Strings.aqC(),
                                 Resources.Strings.aqc() + plan.Remaining + Resources.Strings.aqD()));
                    }
                }

                activeSplitPlan = null;
                SplitRun.EndActive();
                IsBusy = false;
                CloseProgressPopup();
                CurrentOperation = Lang.T(Resources.Strings.aqd(), Resources.Strings.aqE());
                AppendLog(Lang.T(Resources.Strings.aqe(), Resources.Strings.aqF()));
                ShowSummary(finished, Lang.T(Resources.Strings.aQO(), Resources.Strings.aQo()));
                return;
            }

            // The whole remainder goes in one batch; moving the index to the end means the next
            // call, after completion, reaches the finished branch.
            var batch = currentQueue.GetRange(currentQueueIndex, currentQueue.Count - currentQueueIndex);
            currentQueueIndex = currentQueue.Count;

            detachHandler.FilesToProcess = batch; detachHandler.PopupDoneBase = 0;
            SafeEvent.RaiseQueued(detachEvent);
        }

        /// <summary>
        /// Ends a detach run that the handler aborted. Paths not yet handed over are marked Skipped
        /// and counted, the split run and popup are closed, and the handler's reason is reported
        /// through ShutdownAfter when armed, otherwise in a warning dialog.
        /// </summary>
        private void HandleDetachAbort()
        {
            string reason = detachHandler.AbortReason;
            int skipped = 0;
            for (int i = currentQueueIndex; i < currentQueue.Count; i++) {
                string path = currentQueue[i];
                RevitFileItem item = FileList.FirstOrDefault(x => string.Equals(x.FilePath, path, StringComparison.OrdinalIgnoreCase));
                if (item != null) {
                    item.Status = FileStatus.Skipped;
                    item.StatusMessage = Lang.T(Resources.Strings.aqf(), Resources.Strings.aqG());
                    skipped++;
                }
            }
            currentQueue = null;
            activeSplitPlan = null;
            SplitRun.EndActive();
            IsBusy = false;
            CloseProgressPopup();
            CurrentOperation = Lang.T(Resources.Strings.aqg(), Resources.Strings.aqH());
            AppendLog(Lang.T(Resources.Strings.aqh() + skipped + Resources.Strings.aqI(),
                     Resources.Strings.aqi() + skipped + Resources.Strings.aqJ()));
            if (ShutdownAfter.Armed)
                ShutdownAfter.FinishLater(Lang.T(Resources.Strings.aQP(), Resources.Strings.aQp()),
                    new[] { Lang.T(Resources.Strings.aqj() + skipped + Resources.Strings.aqK() + reason, Resources.Strings.aqk() + skipped + Resources.Strings.aqL() + reason) }, false);
            else
                Msg.Notify(Lang.T(Resources.Strings.aql() + reason + Resources.Strings.aqM() + skipped + Resources.Strings.aqm(),
                                 Resources.Strings.aqN() + reason + Resources.Strings.gz() + skipped + Resources.Strings.aqn()),
                                 Lang.T(Resources.Strings.aqO(), Resources.Strings.aqo()), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // --- Methods ---
        private bool CheckNetworkPaths()
        {
            // Gathers the output folder and the folder of each selected file, keeps only network
            // paths, removes duplicates case-insensitively, then probes each one with 3000 as the
            // timeout argument. Distinct runs before the probe, so ten files in one share folder
            // cost one probe. Up to five unreachable paths are shown.
            var folders = new List<string> { OutputFolder };
            foreach (var item in FileList.Where(x => x.IsSelected)) {
                try { folders.Add(Path.GetDirectoryName(item.FilePath)); } catch { }
            }
            var unreachable = folders
                .Where(p => !string.IsNullOrEmpty(p) && NetPath.IsNetwork(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(p => !NetPath.Reachable(p, 3000))
                .ToList();
            if (unreachable.Count == 0) return true;
            Msg.Notify(Lang.T(Resources.Strings.aqP(), Resources.Strings.aqp()) + string.Join(Resources.Strings.aC(), unreachable.Take(5)), Resources.Strings.iJ(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Same checks as Detach, but the handler gets the full list directly: no currentQueue, no
        /// ResetAbort, and completion goes to FinishPurge instead of ProcessDetachQueue.
        /// </summary>
        private void Purge()
        {
            if (string.IsNullOrEmpty(OutputFolder)) {
                Msg.Notify(Lang.T(Resources.Strings.aQk(), Resources.Strings.aQL()), Lang.T(Resources.Strings.aQl(), Resources.Strings.aQM()), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!CheckNetworkPaths()) return;
            if (!Directory.Exists(OutputFolder)) {
                try { Directory.CreateDirectory(OutputFolder); }
                catch {
                    Msg.Notify(Lang.T(Resources.Strings.aQm(), Resources.Strings.aQN()), Lang.T(Resources.Strings.aV(), Resources.Strings.av()), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            var itemsToProcess = FileList.Where(x => x.IsSelected).ToList();
            if (itemsToProcess.Count == 0) return;

            var collisionAction = ConfirmCollisions(itemsToProcess, Resources.Strings.aqQ(), Lang.T(Resources.Strings.aqq(), Resources.Strings.aHj()), false);
            if (collisionAction == FileCollisionAction.Cancel) return;
            // Set before the split plan starts, so the handler already holds the chosen action
            // when the event is raised.
            purgeHandler.CollisionAction = collisionAction;

            List<KeyValuePair<string, string>> batchNames = itemsToProcess.Select(x => {
                return new KeyValuePair<string, string>(x.FilePath, x.FileName);
            }).ToList();
            purgeSplitPlan = SplitRun.Begin(Resources.Strings.apv(), Lang.T(Resources.Strings.aqR(), Resources.Strings.aqr()), Resources.Strings.GE(), Resources.Strings.p(), Resources.Strings.p(), batchNames, out HashSet<string> expected, out bool aborted);
            if (aborted) return;

            if (expected != null)
                itemsToProcess = itemsToProcess.Where(x => expected.Contains(x.FilePath)).ToList();

            foreach (var item in itemsToProcess) {
                item.Status = FileStatus.Waiting;
            }
            IsBusy = true;
            Progress = 0;
            ProgressMax = itemsToProcess.Count;
            CurrentOperation = Lang.T(Resources.Strings.aqS(), Resources.Strings.aqs());

            // The popup below is given this same list, so the files it shows match what the
            // handler will process.
            purgeHandler.FilesToProcess = itemsToProcess.Select(x => x.FilePath).ToList();
            purgeHandler.OutputFolder = OutputFolder;

            OpenProgressPopup(Lang.T(Resources.Strings.aqq(), Resources.Strings.aHj()), itemsToProcess.Count, purgeHandler.FilesToProcess);

            AppendLog(Resources.Strings.aC() + new string('─', 40));
            AppendLog(Resources.Strings.aqT() + DateTime.Now.ToString(Resources.Strings.aQr()));
            SafeEvent.RaiseQueued(purgeEvent);
        }

        /// <summary>
        /// Builds each item's output path and checks which already exist. If any do, the collision
        /// dialog decides the action; if none do, a yes/no confirmation maps No to Cancel and Yes
        /// to Overwrite, which is then only the value for proceeding.
        /// </summary>
        private FileCollisionAction ConfirmCollisions(List<RevitFileItem> items, string suffix, string operationName, bool useSubFolders)
        {
            List<string> existingOutputs = items
                .Select(x => OutputNaming.BuildOutputPath(OutputFolder, x.FilePath, suffix, useSubFolders))
                .Where(File.Exists)
                .ToList();
            if (existingOutputs.Count > 0)
                return CollisionDialog.ShowCollisionDialog(existingOutputs, items.Count, OutputFolder, operationName);

            string text = Resources.Strings.aqt() + items.Count + Resources.Strings.aqU() + operationName + Resources.Strings.aqu() + OutputFolder + Resources.Strings.aqV();
            string altText = operationName + Resources.Strings.gI() + items.Count + Resources.Strings.aqv() + OutputFolder + Resources.Strings.aqW();
            if (Msg.Show(Lang.T(text, altText), Lang.T(operationName + Resources.Strings.aqw(), Resources.Strings.aqX() + operationName), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return FileCollisionAction.Cancel;
            return FileCollisionAction.Overwrite;
        }

        private void OpenOutputFolder()
        {
            try
            {
                // The folder is passed through ArgumentList as a separate argument, so paths with
                // spaces need no manual quoting; failures to start are ignored.
                var startInfo = new ProcessStartInfo(Resources.Strings.aaj());
                startInfo.ArgumentList.Add(OutputFolder);
                Process.Start(startInfo);
            }
            catch { }
        }

        // --- Event Handlers ---
        private void OnDetachCompleted()
        {
            // Invoke is synchronous, so the handler's thread waits until the next batch is queued
            // or the run is finished.
            dispatcher.Invoke(ProcessDetachQueue);
        }

        private void OnPurgeCompleted()
        {
            dispatcher.Invoke(FinishPurge);
        }

        /// <summary>
        /// IsBusy is cleared first and the plan is taken out of its field, so Done reports no
        /// longer mark it. Cancel wins over everything else; Continue with remaining items puts the
        /// plan back and raises the event again; Later only logs; all other paths end the split run
        /// and show the summary.
        /// </summary>
        private void FinishPurge()
        {
            IsBusy = false;
            SplitPlan planCompleted = purgeSplitPlan;
            purgeSplitPlan = null;
            // Split state is ended here explicitly, because returning early skips the EndActive
            // call at the end of the method.
            if (HandlePopupCancel(Lang.T(Resources.Strings.aqq(), Resources.Strings.aHj()))) { SplitRun.EndActive(); return; }
            if (planCompleted != null)
            {
                SplitNext step = SplitRun.AfterBatch(planCompleted, false);
                if (step == SplitNext.Continue)
                {
                    HashSet<string> set = SplitRun.RemainingSet(planCompleted);
                    var remainingItems = FileList.Where(x => set.Contains(x.FilePath)).ToList();
                    if (remainingItems.Count > 0)
                    {
                        foreach (var item in remainingItems)
                        {
                            item.Status = FileStatus.Waiting;
                            item.IsSelected = true;
                        }
                        purgeSplitPlan = planCompleted;
                        IsBusy = true;
                        Progress = 0;
                        ProgressMax = remainingItems.Count;
                        // The handler gets a fresh list for each batch, and ShowSummary(null)
                        // later counts the re-selected items.
                        purgeHandler.FilesToProcess = remainingItems.Select(x => x.FilePath).ToList();
                        if (progressWindow != null) { purgeHandler.PopupDoneBase = 0; purgeHandler.PopupTotal = remainingItems.Count; }

                        AppendLog(Lang.T(Resources.Strings.aqA() + remainingItems.Count + Resources.Strings.Tb(),
                                 Resources.Strings.aqa() + remainingItems.Count + Resources.Strings.aqB()));

                        SafeEvent.RaiseQueued(purgeEvent);
                        return;
                    }
                }
                else if (step == SplitNext.Later)
                {
                    AppendLog(Lang.T(Resources.Strings.aqb() + planCompleted.Remaining + Resources.Strings.aqC(),
                             Resources.Strings.aqc() + planCompleted.Remaining + Resources.Strings.aqD()));
                }
            }
            SplitRun.EndActive();
            CloseProgressPopup();
            CurrentOperation = Lang.T(Resources.Strings.aRA(), Resources.Strings.aRa());
            ShowSummary(null, Lang.T(Resources.Strings.aqq(), Resources.Strings.aHj()));
        }

        // --- Can Execute ---
        private bool CanScan()
        {
            // Each check requires the view model not to be busy, so commands stay disabled while a
            // scan or batch is running.
            return !IsBusy && !string.IsNullOrEmpty(ScanFolder);
        }

        private bool CanAddFiles()
        {
            return !IsBusy;
        }

        private bool CanClearList()
        {
            return !IsBusy && FileList.Count > 0;
        }

        private void SelectAll()
        {
            SetAllSelected(true);
        }

        private void DeselectAll()
        {
            SetAllSelected(false);
        }

        /// <summary>
        /// Detach and Purge use the same rule: idle, at least one selected item and an output
        /// folder set.
        /// </summary>
        private bool CanDetach()
        {
            return !IsBusy && FileList.Any(x => x.IsSelected) && !string.IsNullOrEmpty(OutputFolder);
        }

        private bool CanPurge()
        {
            return !IsBusy && FileList.Any(x => x.IsSelected) && !string.IsNullOrEmpty(OutputFolder);
        }

        private void ClearLog()
        {
            LogText = string.Empty;
        }

        private bool CanOpenOutputFolder()
        {
            return !string.IsNullOrEmpty(OutputFolder);
        }

        // --- Helpers ---
        private static bool GetFileInfo(string filePath, out bool isCentral, out string sizeText)
        {
            // Defaults are set before the try, so a missing or unreadable file still yields a size
            // text and false. 1048576 bytes is one MiB: 524288 bytes gives 524288 / 1024.0 = 512
            // in the smaller unit, and 3145728 bytes gives 3145728 / 1048576.0 = 3 in the larger.
            isCentral = false;
            sizeText = Resources.Strings.gs();

            try
            {
                var info = new FileInfo(filePath);
                if (!info.Exists) return false;
                sizeText = info.Length < 1048576 ? (info.Length / 1024.0).ToString(Resources.Strings.aqy()) + Resources.Strings.aqZ()
                                                 : (info.Length / 1048576.0).ToString(Resources.Strings.aee()) + Resources.Strings.aqz();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The initial directory is used only if it exists; returns null on cancel, which both
        /// browse commands treat as "keep the current value".
        /// </summary>
        private static string PickFolder(string title, string initialFolder)
        {
            OpenFolderDialog data = new OpenFolderDialog();
            data.Title = title;
            data.InitialDirectory = (Directory.Exists(initialFolder) ? initialFolder : string.Empty);
            OpenFolderDialog dialog = data;
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return null;
            }
            return dialog.FolderName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // Handler callbacks may come from any thread, so updates run on the UI thread.
        private void UpdateFileStatus(string filePath, FileStatus status, string message)
        {
            // The item is matched case-insensitively. A Done report marks the detach plan only
            // while a detach queue is active, and marks the purge plan whenever one is set.
            // Processing shows the next position: with Progress 2 of ProgressMax 5 it says 3 of 5.
            // Done, Error and Skipped each add one to Progress.
            dispatcher.Invoke(() => {
                RevitFileItem item = FileList.FirstOrDefault(x => string.Equals(x.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
                if (item != null) { item.Status = status; item.StatusMessage = message; }
                if (status == FileStatus.Done && currentQueue != null) activeSplitPlan?.MarkDone(filePath);
                if (status == FileStatus.Done) purgeSplitPlan?.MarkDone(filePath);
                if (status == FileStatus.Processing) {
                    string name = Path.GetFileName(filePath);
                    CurrentOperation = Lang.T(Resources.Strings.ccz() + (Progress + 1) + Resources.Strings.aGN() + ProgressMax + Resources.Strings.aGn() + name,
                                                 Resources.Strings.cDA() + (Progress + 1) + Resources.Strings.aGN() + ProgressMax + Resources.Strings.aGn() + name);
                } else if (status == FileStatus.Done || status == FileStatus.Error || status == FileStatus.Skipped) {
                    Progress++;
                    CurrentOperation = Lang.T(Progress + Resources.Strings.eP() + ProgressMax + Resources.Strings.cDa(), Progress + Resources.Strings.eP() + ProgressMax + Resources.Strings.bPo());
                }
            });
            // Pumps pending UI work so the list and progress bindings repaint between files.
            DoEvents();
        }

        private void AppendLog(string message)
        {
            // Every line is prefixed with the current time, and each append raises LogText, so the
            // whole text is re-bound every time.
            dispatcher.Invoke(() => { LogText += Resources.Strings.r() + DateTime.Now.ToString(Resources.Strings.aQr()) + Resources.Strings.XQ() + message + Resources.Strings.aC(); });
            DoEvents();
        }

        /// <summary>
        /// Pushes a nested dispatcher frame that exits once the Background-priority callback runs,
        /// which happens only after queued work of higher priority, such as rendering and input.
        /// Any exception from pushing the frame is ignored.
        /// </summary>
        private void DoEvents()
        {
            try
            {
                var frame = new DispatcherFrame();
                dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
            catch { }
        }

        /// <summary>
        /// Raises the two property names held in these resource strings; bindings on those names
        /// read the list counts again.
        /// </summary>
        private void RaiseCountsChanged()
        {
            OnPropertyChanged(Resources.Strings.aqx());
            OnPropertyChanged(Resources.Strings.aqY());
        }
    }
}
