using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Services;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using Mode = QUANOVIO.Shared.Composites.Mode;

namespace QUANOVIO.IssueRecord.UI.ViewModels
{
    /// <summary>
    /// Main dialog ViewModel. Owns the ObservableCollection of groups and commands.
    /// All external event handlers dispatch back to the UI thread before mutating.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        private readonly ExternalEventService _events;
        private readonly Dispatcher _dispatcher;

        private readonly ObservableCollection<IssueGroupViewModel> _groups;
        private IssueGroupViewModel _selectedGroup;
        private List<IssueGroupViewModel> _multiSelection = new List<IssueGroupViewModel>();
        private string _newGroupName = string.Empty;
        private string _newGroupNote = string.Empty;
        private string _newGroupColor = Constants.HighlightColor;
        private string _renameGroupName = string.Empty;
        private string _renameGroupNote = string.Empty;
        private string _statusMessage = string.Empty;

        private readonly ICommand _saveCommand;
        private readonly ICommand _zoomToGroupCommand;
        private readonly ICommand _applyColorCommand;
        private readonly ICommand _clearColorCommand;
        private readonly ICommand _selectInRevitCommand;
        private readonly ICommand _deleteGroupCommand;
        private readonly ICommand _renameGroupCommand;
        private readonly ICommand _exportCommand;
        private readonly ICommand _create3DViewCommand;
        private readonly ICommand _newGroupCommand;
        private readonly ICommand _addByPickCommand;
        private readonly ICommand _addByIdCommand;
        private readonly System.Collections.ObjectModel.ObservableCollection<AddTargetOption> _linkTargets;
        private AddTargetOption _selectedLinkTarget;

        private string _addByIdInput = string.Empty;

        /// <summary>
        /// Forwarded to the event service as its composite mode
        /// (0 = Both, 1 = ShellOnly, 2 = ChildrenOnly); defaults to Both.
        /// </summary>
        private int _compositeModeIndex;
        public int CompositeModeIndex
        {
            get => _compositeModeIndex;
            set
            {
                // The early return stops a rebinding of the same index from re-sending the mode to
                // the event service and raising a change.
                if (_compositeModeIndex == value)
                    return;
                _compositeModeIndex = value;
                // Any index other than 1 or 2, including negatives, maps to Both.
                _events.CompositeMode = value switch
                {
                    1 => Mode.ShellOnly,
                    2 => Mode.ChildrenOnly,
                    _ => Mode.Both,
                };
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Reloads the groups of the active document on the UI thread, then
        /// re-queries loaded links and deleted elements.
        /// </summary>
        public void RefreshData()
        {
            // Invoke rather than BeginInvoke: the reload must finish before CheckDeleted takes its
            // snapshot of the groups, or it would probe the old or an empty list.
            _dispatcher.Invoke(() =>
            {
                Groups.Clear();
                LoadGroupsFromDocument();
            });
            LoadLinks();
            CheckDeleted();
        }

        public MainViewModel(ExternalEventService events)
        {
            // Takes the dispatcher of the thread that constructs this object, so the view model
            // must be created on the UI thread. Every callback below marshals onto it.
            _dispatcher = Dispatcher.CurrentDispatcher;
            _events = events;
            // Handlers are attached before RefreshData so the results of the requests it raises
            // are not missed.
            _events.GroupSaved += OnGroupSaved;
            _events.GroupChanged += OnGroupChanged;
            _events.LinksLoaded += OnLinksLoaded;
            _events.ColorApplied += OnColorApplied;

            _groups = new ObservableCollection<IssueGroupViewModel>();
            _linkTargets = new System.Collections.ObjectModel.ObservableCollection<AddTargetOption>();
            // Host is always entry zero and is selected from the start, so SelectedLinkTarget is
            // not null until a binding sets it.
            LinkTargets.Add(AddTargetOption.Host);
            _selectedLinkTarget = LinkTargets[0];
            _saveCommand = new RelayCommand(ExecuteSave);
            _zoomToGroupCommand = new RelayCommand(execute: ExecuteZoomToGroup, canExecute: CanOperateGroup);
            _applyColorCommand = new RelayCommand(ExecuteApplyColor, CanOperateMulti); // applies to all checked
            _clearColorCommand = new RelayCommand(ExecuteClearColor, CanOperateMulti);
            _selectInRevitCommand = new RelayCommand(ExecuteSelectInRevit, CanOperateGroup);
            _deleteGroupCommand = new RelayCommand(ExecuteDeleteGroup, CanOperateMulti);
            _renameGroupCommand = new RelayCommand(ExecuteRenameGroup, () => IsSingle && !string.IsNullOrWhiteSpace(_renameGroupName));
            _exportCommand = new RelayCommand(ExecuteExport, () => _groups.Count > 0);
            _create3DViewCommand = new RelayCommand(Execute3DView, CanOperateGroup);
            _newGroupCommand = new RelayCommand(ExecuteNewEmptyGroup);
            _addByPickCommand = new RelayCommand(ExecuteAddByPick, CanOperateGroup);
            _addByIdCommand = new RelayCommand(ExecuteAddById, () => IsSingle && !string.IsNullOrWhiteSpace(_addByIdInput));

            RefreshData();
        }

        public System.Collections.ObjectModel.ObservableCollection<IssueGroupViewModel> Groups => _groups;

        public IssueGroupViewModel SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                _selectedGroup = value;
                OnPropertyChanged(nameof(SelectedGroup));
                OnPropertyChanged(nameof(HasSelectedGroup));
                // Assigning through the property also re-evaluates whether Rename can run. A null
                // group clears both boxes.
                RenameGroupName = value?.Name ?? string.Empty;
                RenameGroupNote = value?.Note ?? string.Empty;
                // Needed because with nothing checked the operating set falls back to this group,
                // so IsSingle and every per-group command depends on it.
                RefreshCommandStates();
            }
        }

        public bool HasSelectedGroup => IsSingle;

        /// <summary>
        /// The groups currently checked. When any are checked this is the set the
        /// commands run over; otherwise it falls back to the single highlighted group.
        /// </summary>
        public List<IssueGroupViewModel> MultiSelection
        {
            get
            {
                if (_multiSelection.Count > 0)
                {
                    // Drop anything deleted since the last tick pass so the set never
                    // names a group the list no longer shows.
                    _multiSelection = _multiSelection.Where(g => _groups.Contains(g)).ToList();
                    if (_multiSelection.Count > 0)
                        return _multiSelection;
                }
                // A fresh list is returned on each call, so callers can hold it without touching
                // the stored selection. When exactly one group is checked, that group wins over
                // the highlighted one.
                return _selectedGroup == null
                    ? new List<IssueGroupViewModel>()
                    : new List<IssueGroupViewModel> { _selectedGroup };
            }
        }

        public bool IsSingle => MultiSelection.Count == 1;

        public bool HasAny => MultiSelection.Count > 0;

        /// <summary>
        /// Called by the list's code-behind to hand over the currently checked set.
        /// </summary>
        public void SetMultiSelection(List<IssueGroupViewModel> groups)
        {
            // Null is treated as "nothing checked", which hands the commands back to the
            // highlighted group.
            _multiSelection = groups ?? new List<IssueGroupViewModel>();
            OnPropertyChanged(nameof(MultiSelection));
            OnPropertyChanged(nameof(IsSingle));
            OnPropertyChanged(nameof(HasAny));
            OnPropertyChanged(nameof(HasSelectedGroup));
            OnPropertyChanged(nameof(MultiStatusText));
            RefreshCommandStates();

            // The caption describes the whole selection, so it is recomputed here.
            var multi = MultiStatusText;
            // With fewer than two groups the previous status text stays in place.
            if (!string.IsNullOrEmpty(multi))
                StatusMessage = multi;
        }

        /// <summary>
        /// Caption for a checked selection; empty when fewer than two groups are in
        /// the operating set.
        /// </summary>
        public string MultiStatusText
        {
            get
            {
                var count = MultiSelection.Count;
                // Example: three checked groups give the caption formatted with 3.
                return count < 2 ? string.Empty : string.Format(Lang.T("Comp_MultiCaption"), count);
            }
        }

        /// <summary>
        /// Text for the New Group Name field at the top of the dialog, also passed
        /// along when the user hits "Save Selection" so the new group gets it
        /// as its name.
        /// </summary>
        public string NewGroupName
        {
            get => _newGroupName;
            set { _newGroupName = value; OnPropertyChanged(nameof(NewGroupName)); }
        }

        /// <summary>
        /// Free-form note saved with the new group. Defaults to empty.
        /// </summary>
        public string NewGroupNote
        {
            get => _newGroupNote;
            set { _newGroupNote = value; OnPropertyChanged(nameof(NewGroupNote)); }
        }

        /// <summary>
        /// Color given to the group this dialog creates (stored as "RRGGBB", no '#').
        /// </summary>
        public string NewGroupColor
        {
            get => _newGroupColor;
            set { _newGroupColor = value; OnPropertyChanged(nameof(NewGroupColor)); }
        }

        /// <summary>
        /// Edit boxes bound to the per-group Rename/Apply button.
        /// When the user switches group these get reset to the new group's values.
        /// </summary>
        public string RenameGroupName
        {
            get => _renameGroupName;
            set { _renameGroupName = value; OnPropertyChanged(nameof(RenameGroupName)); ((RelayCommand)RenameGroupCommand)?.RaiseCanExecuteChanged(); }
        }

        public string RenameGroupNote
        {
            get => _renameGroupNote;
            set { _renameGroupNote = value; OnPropertyChanged(nameof(RenameGroupNote)); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        public ICommand SaveSelectionCommand => _saveCommand;
        public ICommand ZoomToGroupCommand => _zoomToGroupCommand;
        public ICommand ApplyColorCommand => _applyColorCommand;
        public ICommand ClearColorCommand => _clearColorCommand;
        public ICommand SelectInRevitCommand => _selectInRevitCommand;
        public ICommand DeleteGroupCommand => _deleteGroupCommand;
        public ICommand RenameGroupCommand => _renameGroupCommand;
        public ICommand ExportCsvCommand => _exportCommand;
        public ICommand Create3DViewCommand => _create3DViewCommand;
        public ICommand NewEmptyGroupCommand => _newGroupCommand;
        public ICommand AddByPickCommand => _addByPickCommand;
        public ICommand AddByIdCommand => _addByIdCommand;

        public System.Collections.ObjectModel.ObservableCollection<AddTargetOption> LinkTargets => _linkTargets;

        public AddTargetOption SelectedLinkTarget
        {
            get => _selectedLinkTarget;
            set { _selectedLinkTarget = value; OnPropertyChanged(nameof(SelectedLinkTarget)); }
        }

        /// <summary>
        /// Bound to the "Manual Select By ID" text box: a single decimal ElementId
        /// or a batch separated by commas, semicolons or whitespace - see ParseIds.
        /// </summary>
        public string AddByIdInput
        {
            get => _addByIdInput;
            set
            {
                _addByIdInput = value;
                OnPropertyChanged(nameof(AddByIdInput));
                ((RelayCommand)AddByIdCommand)?.RaiseCanExecuteChanged();
            }
        }

        private bool CanOperateGroup() => IsSingle;

        private IssueGroupViewModel OperatingGroup
        {
            get { var set = MultiSelection; return set.Count == 1 ? set[0] : null; }
        }

        private bool CanOperateMulti() => HasAny;

        private void RefreshCommandStates()
        {
            ((RelayCommand)ZoomToGroupCommand)?.RaiseCanExecuteChanged();
            ((RelayCommand)ApplyColorCommand)?.RaiseCanExecuteChanged();
            ((RelayCommand)ClearColorCommand)?.RaiseCanExecuteChanged();
            ((RelayCommand)SelectInRevitCommand)?.RaiseCanExecuteChanged();
            ((RelayCommand)DeleteGroupCommand)?.RaiseCanExecuteChanged();
            ((RelayCommand)RenameGroupCommand)?.RaiseCanExecuteChanged();
            ((RelayCommand)ExportCsvCommand)?.RaiseCanExecuteChanged();
            ((RelayCommand)Create3DViewCommand)?.RaiseCanExecuteChanged();
            ((RelayCommand)AddByPickCommand)?.RaiseCanExecuteChanged();
            ((RelayCommand)AddByIdCommand)?.RaiseCanExecuteChanged();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private void LoadGroupsFromDocument()
        {
            var uiapp = App.UIApp;
            if (uiapp?.ActiveUIDocument == null)
            {
                StatusMessage = Lang.T("Msg_NoActiveDocument");
                return;
            }
            var doc = uiapp.ActiveUIDocument.Document;
            var docKey = DataPersistenceService.GetDocumentKey(doc);
            var saved = DataPersistenceService.Instance.GetGroups(docKey);
            foreach (var g in saved.OrderByDescending(g => g.CreatedAt))
                Groups.Add(new IssueGroupViewModel(g));
            StatusMessage = saved.Count > 0
                ? string.Format(Lang.T("Msg_GroupsLoaded"), saved.Count, doc.Title)
                : string.Format(Lang.T("Msg_NoGroupsInStore"), doc.Title, DataPersistenceService.Instance.DescribeStore(docKey));
        }

        // ---------- commands ----------

        private void ExecuteSave()
        {
            var uidoc = App.UIApp;
            if (uidoc?.ActiveUIDocument != null)
            {
                var ids = uidoc.ActiveUIDocument.Selection.GetElementIds();
                // This count reflects what is picked at click time. OnGroupSaved replaces the text
                // once the group is recorded.
                StatusMessage = ids.Count == 0
                    ? Lang.T("Msg_NothingPickedHint")
                    : string.Format(Lang.T("Msg_PickedNoun"), ids.Count);
            }

            // A blank name is passed as null, leaving the naming to the receiving side. The
            // arguments are evaluated before the fields are cleared below, so clearing does not
            // alter the queued request.
            _events.RaiseSaveSelection(
                string.IsNullOrWhiteSpace(NewGroupName) ? null : NewGroupName,
                note: NewGroupNote,
                colorHex: NewGroupColor);
            // Clear the input fields after recording so the user types fresh inputs for the next group.
            NewGroupName = string.Empty;
            NewGroupNote = string.Empty;
        }

        private void ExecuteZoomToGroup()
        {
            var group = OperatingGroup;
            if (group == null) return;
            _events.RaiseZoomTo(group.Model);
        }

        /// <summary>
        /// Single-element zoom: a temporary group holding just this element, named
        /// after the selected group, is sent to the zoom handler.
        /// </summary>
        public void ZoomToElement(IssueElementViewModel evm)
        {
            if (evm?.Model == null) return;
            // The temporary group is neither persisted nor added to Groups. Its name is empty when
            // no group is highlighted.
            var temp = new IssueGroup { Name = _selectedGroup != null ? _selectedGroup.Name : string.Empty, Elements = new List<IssueElement> { evm.Model } };
            _events.RaiseZoomTo(temp);
            StatusMessage = Lang.T("Msg_ZoomedHere") + evm.Display;
        }

        private void ExecuteApplyColor()
        {
            var targets = MultiSelection;
            if (targets.Count == 0) return;
            // Apply in reverse order so the first group of the selection is
            // applied last.
            for (int i = targets.Count - 1; i >= 0; i--)
                _events.RaiseApplyColor(targets[i].Model);
            StatusMessage = targets.Count == 1
                ? Lang.T("Msg_ColorAppliedToGroup") + targets[0].Name
                : string.Format(Lang.T("Msg_ColorAppliedToNGroups"), targets.Count);
        }

        private void ExecuteClearColor()
        {
            var targets = MultiSelection;
            if (targets.Count == 0) return;
            foreach (var t in targets)
                _events.RaiseClearColor(t.Model);
            StatusMessage = targets.Count == 1
                ? Lang.T("Msg_ColorRemovedFromThis") + targets[0].Name
                : string.Format(Lang.T("Msg_ColorRemovedFromNGroups"), targets.Count);
        }

        private void ExecuteSelectInRevit()
        {
            var group = OperatingGroup;
            if (group == null) return;
            _events.RaiseSelectInRevit(group.Model);
            StatusMessage = Lang.T("Msg_directed_group_32b1b0bf") + group.Name;
        }

        /// <summary>
        /// Removes every group the operating selection names, after a confirm
        /// dialog that is shown even for a single group.
        /// </summary>
        private void ExecuteDeleteGroup()
        {
            // The targets are captured before any removal, so Groups.Remove in the loop below does
            // not change the list being walked.
            var targets = MultiSelection;
            if (targets.Count == 0) return;
            var msg = targets.Count == 1
                ? string.Format(Lang.T("Msg_DeleteByName"), targets[0].Name)
                : string.Format(Lang.T("Msg_DeleteCount"), targets.Count);
            if (Msg.Show(msg, Lang.T("Title_ConfirmDelete"), System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
            var uidoc = App.UIApp;
            // After a Yes with no active document, nothing is removed from either the store or the
            // list.
            if (uidoc?.ActiveUIDocument == null) return;
            var docKey = DataPersistenceService.GetDocumentKey(uidoc.ActiveUIDocument.Document);
            foreach (var gvm in targets)
            {
                DataPersistenceService.Instance.RemoveGroup(docKey, gvm.Id);
                Groups.Remove(gvm);
            }
            // Re-aim the single selection on something valid so the per-group
            // commands don't go dead with the collection still populated.
            SetMultiSelection(new List<IssueGroupViewModel>());
            // This is null when the last group was removed, which disables the per-group commands.
            SelectedGroup = Groups.FirstOrDefault();
            // Set last so it replaces any caption that SetMultiSelection wrote.
            StatusMessage = targets.Count == 1
                ? Lang.T("Msg_GroupRemoved")
                : string.Format(Lang.T("Msg_NGroupsRemoved"), targets.Count);
        }

        private void ExecuteRenameGroup()
        {
            var group = OperatingGroup;
            if (group == null || string.IsNullOrWhiteSpace(_renameGroupName)) return;
            var uidoc = App.UIApp;
            if (uidoc?.ActiveUIDocument == null) return;
            var docKey = DataPersistenceService.GetDocumentKey(uidoc.ActiveUIDocument.Document);
            // Captured before UpdateName so the message can show both the old and the new name.
            var oldName = group.Name;
            group.UpdateName(_renameGroupName);
            // The note is saved as typed, so an empty box clears the stored note.
            group.UpdateNote(RenameGroupNote);
            DataPersistenceService.Instance.SaveGroup(docKey, group.Model);
            StatusMessage = string.Format(Lang.T("Msg_GroupRenamedDetail"), oldName, _renameGroupName);
        }

        private void Execute3DView()
        {
            var group = OperatingGroup;
            if (group == null) return;
            _events.RaiseCreate3DView(group.Model);
            StatusMessage = Lang.T("Msg_directed_group_c1572f54") + group.Name;
        }

        private void ExecuteExport()
        {
            // Exports the groups currently shown in the list.
            var uidoc = App.UIApp;
            // Export still runs without an active document, using an empty title.
            string docTitle = uidoc?.ActiveUIDocument?.Document?.Title ?? string.Empty;
            // Every listed group is exported, regardless of which ones are checked.
            var groups = new List<IssueGroup>(_groups.Count);
            foreach (var gvm in _groups)
                groups.Add(gvm.Model);
            ExportCsvHandler.Export(groups, docTitle);
        }

        /// <summary>
        /// Sets one group's color to "RRGGBB" (no '#') and persists it.
        /// </summary>
        public void ChangeGroupColor(IssueGroupViewModel gvm, string newHex)
        {
            // A blank colour is ignored and nothing is saved.
            if (gvm == null || string.IsNullOrWhiteSpace(newHex)) return;
            var uidoc = App.UIApp;
            if (uidoc?.ActiveUIDocument == null) return;
            var docKey = DataPersistenceService.GetDocumentKey(uidoc.ActiveUIDocument.Document);
            gvm.UpdateColor(newHex);
            DataPersistenceService.Instance.SaveGroup(docKey, gvm.Model);
            StatusMessage = string.Format(Lang.T("Msg_GroupColorChanged"), gvm.Name, newHex);
        }

        /// <summary>
        /// Creates a new empty group from the top "New Group Name", usable without a
        /// Revit selection. An empty name field falls back to an automatic numbered name.
        /// </summary>
        private void ExecuteNewEmptyGroup()
        {
            var uidoc = App.UIApp;
            if (uidoc?.ActiveUIDocument == null)
            {
                StatusMessage = Lang.T("Msg_NoActiveDocument");
                return;
            }
            var docKey = DataPersistenceService.GetDocumentKey(uidoc.ActiveUIDocument.Document);
            // The number counts stored groups. Example: with four stored groups the automatic name
            // is formatted with 5.
            var existingCount = DataPersistenceService.Instance.GetGroups(docKey).Count;
            var newGroup = new IssueGroup
            {
                Name = string.IsNullOrWhiteSpace(NewGroupName) ? string.Format(Lang.T("Tbl_AutoGroupNameFormat"), existingCount + 1) : NewGroupName,
                Note = NewGroupNote ?? string.Empty,
                ColorHex = NewGroupColor,
            };
            DataPersistenceService.Instance.SaveGroup(docKey, newGroup);
            var newGvm = new IssueGroupViewModel(newGroup);
            // Inserted at the top to match the newest-first order the list is loaded in.
            Groups.Insert(0, newGvm);
            SelectedGroup = newGvm;
            NewGroupName = string.Empty;
            NewGroupNote = string.Empty;
            StatusMessage = string.Format(Lang.T("Msg_NewGroupCreated"), newGroup.Name);
        }

        private void ExecuteAddByPick()
        {
            var group = OperatingGroup;
            if (group == null) return;
            var t = _selectedLinkTarget;
            // A null target counts as the host.
            bool isLinked = t != null && !t.IsHost;
            if (isLinked)
                _events.RaiseAddLinkedPick(group.Id);
            else
                _events.RaiseAddHostPick(group.Id);
            StatusMessage = isLinked
                ? Lang.T("Msg_PickLinkedToAdd")
                : Lang.T("Msg_PickHostToAdd");
        }

        private void ExecuteAddById()
        {
            var group = OperatingGroup;
            if (group == null || string.IsNullOrWhiteSpace(_addByIdInput)) return;
            var ids = ParseIds(_addByIdInput);
            if (ids.Count == 0)
            {
                StatusMessage = Lang.T("Msg_NoValidId");
                return;
            }
            // Zero stands for the host model in the request.
            long linkInstanceId = _selectedLinkTarget != null && !_selectedLinkTarget.IsHost
                ? _selectedLinkTarget.LinkInstanceId
                : 0;
            _events.RaiseAddById(group.Id, linkInstanceId, ids);
            // The backing field is set directly, so the notification and the command state are
            // raised by hand just below.
            _addByIdInput = string.Empty;
            OnPropertyChanged(nameof(AddByIdInput));
            ((RelayCommand)AddByIdCommand)?.RaiseCanExecuteChanged();
            StatusMessage = string.Format(Lang.T("Msg_NElementsQueuedForAdd"), ids.Count);
        }

        private static List<long> ParseIds(string input)
        {
            // Single ids and separated batches both land here; invalid and repeated
            // tokens are dropped silently (per-token toasts would be noisy for a batch).
            var ids = new List<long>();
            if (string.IsNullOrWhiteSpace(input))
                return ids;
            foreach (var token in input.Split(new[] { ',', ' ', '\t', '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Example: "12, 34;12 x" yields [12, 34]. Order of first appearance is kept, and a
                // leading sign is accepted, so "-5" parses.
                if (long.TryParse(token.Trim(), out var id) && !ids.Contains(id))
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Removes one element from a group and persists the group. Takes the group
        /// explicitly rather than reading _selectedGroup, because the button lives on
        /// every group container.
        /// </summary>
        public void RemoveElement(IssueGroupViewModel gvm, IssueElementViewModel evm)
        {
            if (gvm == null || evm == null) return;
            var uidoc = App.UIApp;
            if (uidoc?.ActiveUIDocument == null) return;
            var docKey = DataPersistenceService.GetDocumentKey(uidoc.ActiveUIDocument.Document);
            gvm.RemoveElement(evm);
            DataPersistenceService.Instance.SaveGroup(docKey, gvm.Model);
            // The count shown is the one left after the removal.
            StatusMessage = string.Format(Lang.T("Msg_ElementRemoved"), gvm.Name, gvm.ElementCount);
        }

        // ---------- public entries used by ExternalEvent ----------

        /// <summary>
        /// Asks the event service to re-query the loaded link instances; the result
        /// arrives in OnLinksLoaded and refills LinkTargets, with the host document
        /// as the first entry.
        /// </summary>
        public void LoadLinks()
        {
            var uiapp = App.UIApp;
            // Without a document the request is not raised and LinkTargets keeps its previous
            // entries.
            if (uiapp?.ActiveUIDocument == null) return;
            _events.RaiseLoadLinks();
        }

        // ---------- ExternalEvent callbacks (free thread) ---------

        private void OnLinksLoaded(List<LinkInstanceData> links)
        {
            _dispatcher.BeginInvoke(() =>
            {
                // Remember the current target so the selection survives the rebuild.
                var selectedTargetId = _selectedLinkTarget?.LinkInstanceId ?? 0L;
                LinkTargets.Clear();
                LinkTargets.Add(AddTargetOption.Host);
                if (links != null)
                {
                    foreach (var link in links)
                    {
                        long id = ElementIdHelper.GetValue(link.Id);
                        LinkTargets.Add(new AddTargetOption(link.Name, id));
                    }
                }
                // When the remembered link is no longer loaded, the selection falls back to Host
                // at index 0.
                SelectedLinkTarget = LinkTargets.FirstOrDefault(t => t.LinkInstanceId == selectedTargetId) ?? LinkTargets[0];
            });
        }

        private void OnGroupChanged(IssueGroup g, int okCount, int result)
        {
            _dispatcher.BeginInvoke(() =>
            {
                // Matched by Id rather than by reference. A group no longer listed is skipped, but
                // the deleted check still runs.
                var gvm = _groups.FirstOrDefault(x => x.Id == g.Id);
                if (gvm != null)
                    gvm.RebuildElements();
                // Re-probed because this group's element list has just changed.
                CheckDeleted();
                // okCount counts added elements and result counts displayed ones. The four
                // branches cover each being zero or not.
                if (okCount > 0 && result > 0)
                    StatusMessage = string.Format(Lang.T("Msg_NAddedMElementsDisplayed"), okCount, result);
                else if (okCount > 0)
                    StatusMessage = string.Format(Lang.T("Msg_NElementsAdded"), okCount);
                else if (result > 0)
                    StatusMessage = string.Format(Lang.T("Msg_MElementsDisplayed"), result);
                else
                    StatusMessage = Lang.T("Msg_NothingChanged");
            });
        }

        private void OnGroupSaved(IssueGroup g)
        {
            _dispatcher.BeginInvoke(() =>
            {
                // The top insert keeps the newest-first order set by LoadGroupsFromDocument.
                _groups.Insert(0, new IssueGroupViewModel(g));
                StatusMessage = string.Format(Lang.T("Msg_GroupRecorded"), g.Name, g.Elements.Count);
            });
        }

        /// <summary>
        /// Probes which of the listed elements are gone from the model and flags those
        /// rows (see IssueElementViewModel.IsDeleted). Purely a visual flag - the
        /// recorded data is not removed.
        /// </summary>
        public void CheckDeleted()
        {
            try
            {
                // The snapshot is taken on the calling thread. The callback may arrive on another
                // thread, so its result is dispatched before any row is touched.
                var models = _groups.Select(g => g.Model).ToList();
                // With no groups no probe is raised.
                if (models.Count == 0) return;
                _events.RaiseCheckDeleted(models, deletedSet =>
                {
                    try
                    {
                        _dispatcher.BeginInvoke(() =>
                        {
                            // Walks the list as it stands when the result arrives, so rows added
                            // after the snapshot are marked as present.
                            foreach (var gvm in _groups)
                                foreach (var evm in gvm.Elements)
                                    evm.IsDeleted = deletedSet.Contains(evm.Model);
                        });
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }

        private void OnColorApplied(IssueGroup g, bool isClear, int okCount, int result)
        {
            try
            {
                _dispatcher.BeginInvoke(() =>
                {
                    string groupName = g != null ? g.Name : Lang.T("Msg_CurrentGroup");
                    // Fewer successes than the element count selects the message with gaps, e.g.
                    // okCount 8 with result 10.
                    StatusMessage = isClear
                        ? string.Format(Lang.T("Msg_ColorCleared"), groupName, okCount)
                        : okCount < result
                            ? string.Format(Lang.T("Msg_AppliedColorWithGaps"), groupName, result, okCount)
                            : string.Format(Lang.T("Msg_AppliedColor"), groupName, okCount);
                });
            }
            catch
            {
            }
        }
    }
}
