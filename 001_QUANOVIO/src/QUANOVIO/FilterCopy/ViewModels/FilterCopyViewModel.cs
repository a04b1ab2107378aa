/*
 * Backs a WPF window that copies Revit view filters between the current view, a saved filter
 * library and a list of target views. Outside code pushes data in through the Update methods,
 * which marshal onto the dispatcher captured at construction. It reads the user's choices back
 * through GetFiltersToApply, GetSelectedLibraryFilters and GetSelectedViewIds, each of which
 * throws InvalidOperationException when nothing usable is selected. Library edits go first to
 * FilterLibraryManager and then to FilterSets, so the two stay in step. Two lazily built
 * collection views filter the current-view filters and the target views, and they need Refresh
 * whenever selection or search text changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using QUANOVIO.FilterCopy.Helpers;
using QUANOVIO.FilterCopy.Models;
using QUANOVIO.FindCAD.UI;
using QUANOVIO.Shared;
using System.Windows.Data;

namespace QUANOVIO.FilterCopy.ViewModels
{
    public class FilterCopyViewModel : INotifyPropertyChanged
    {
        private readonly FilterLibraryManager _libraryManager;
        private readonly string _docKey;
        /// <summary>
        /// Invoke runs work on the thread that constructed this object, so it has to be created on
        /// the thread that owns the bound controls.
        /// </summary>
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        private ICollectionView _filterView;
        private string _searchText;
        private FilterSetVm _selectedFilterSet;
        private string _currentViewName = Lang.T("au", "Current View");
        private readonly ObservableCollection<FilterItemVm> _currentViewFilters = new ObservableCollection<FilterItemVm>();
        private string _filterSearchText = string.Empty;
        private readonly ObservableCollection<FilterSetVm> _filterSets = new ObservableCollection<FilterSetVm>();
        private readonly ObservableCollection<string> _openDocuments = new ObservableCollection<string>();
        private string _selectedDocument;
        private string _viewSearchText = string.Empty;
        private readonly ObservableCollection<ViewItemVm> _availableViews = new ObservableCollection<ViewItemVm>();
        private ICollectionView _viewItemsView;
        /// <summary>
        /// Defaults to true; it is only stored and exposed here, and nothing in this class reads
        /// it.
        /// </summary>
        private bool _overwriteExisting = true;
        private string _statusText = Lang.T("aw", "Ready");
        private bool _isBusy;
        // Multi-selected library sets
        private List<FilterSetVm> _selectedFilterSets = new List<FilterSetVm>();

        public FilterCopyViewModel(string docKey)
        {
            // A null key is stored as empty, so AddFilterSet always receives a string.
            _docKey = docKey ?? string.Empty;
            _libraryManager = new FilterLibraryManager();

            // Fills FilterSets from _libraryManager.Library, so the set list is populated before
            // any binding reads it.
            RefreshFilterSets();
            InitializeCommands();
        }
        public string CurrentViewName
        {
            get => _currentViewName;
            set
            {
                _currentViewName = value;
                OnPropertyChanged(nameof(CurrentViewName));
            }
        }

        public ObservableCollection<FilterItemVm> CurrentViewFilters => _currentViewFilters;

        public string FilterSearchText
        {
            get => _filterSearchText;
            set
            {
                // Stores null as empty; Refresh re-runs the view's predicate, so the visible list
                // follows each change of the search text.
                _filterSearchText = value ?? string.Empty;
                OnPropertyChanged(nameof(FilterSearchText));
                CurrentFiltersView?.Refresh();
            }
        }

        public ICollectionView CurrentFiltersView
        {
            get
            {
                // Built on first access from its own CollectionViewSource rather than the default
                // view, so this filter is not attached to the default view of CurrentViewFilters.
                if (_filterView == null)
                {
                    var viewSource = new CollectionViewSource { Source = CurrentViewFilters };
                    _filterView = viewSource.View;
                    _filterView.Filter = obj =>
                    {
                        // A blank or whitespace search shows every item; otherwise the trimmed
                        // text is matched as a case-insensitive substring of the name, so "  wall"
                        // matches "Walls - Fire", and a null name matches only the blank search.
                        if (string.IsNullOrWhiteSpace(FilterSearchText)) return true;
                        if (obj is FilterItemVm vm)
                        {
                            return (vm.Name ?? string.Empty).IndexOf(FilterSearchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
                        }
                        return false;
                    };
                }
                return _filterView;
            }
        }

        /// <summary>
        /// Yields the items that currently pass the search filter, copied to a list in view order,
        /// so the select-all and deselect-all filter commands touch only the visible filters.
        /// </summary>
        private IEnumerable<FilterItemVm> SelectedFilters => CurrentFiltersView.Cast<object>().OfType<FilterItemVm>().ToList();

        public void UpdateCurrentViewFilters(List<SavedFilter> filters, string viewName)
        {
            // Invoke blocks the caller until the UI thread has replaced the list, so a worker
            // thread sees the update finished when this returns; clearing first drops any checks
            // made on the previous view's filters.
            _dispatcher.Invoke(() =>
            {
                CurrentViewName = viewName;
                CurrentViewFilters.Clear();
                foreach (var f in filters)
                    CurrentViewFilters.Add(new FilterItemVm(f));
                SetStatus(Lang.T($"Showing {filters.Count} filters from {viewName}",
                    $"{filters.Count} filtre gösteriliyor: '{viewName}'"));
            });
        }

        public ObservableCollection<FilterSetVm> FilterSets => _filterSets;

        public FilterSetVm SelectedFilterSet
        {
            get => _selectedFilterSet;
            set
            {
                _selectedFilterSet = value;
                OnPropertyChanged(nameof(SelectedFilterSet));
                // SelectedSetFilters is derived from the selected set, so it is announced here as
                // well; without this, bindings to it would keep showing the previous set.
                OnPropertyChanged(nameof(SelectedSetFilters));
            }
        }

        /// <summary>
        /// Falls back to a fresh empty collection when nothing is selected, so anything added to
        /// that fallback is not kept.
        /// </summary>
        public ObservableCollection<FilterItemVm> SelectedSetFilters =>
            _selectedFilterSet?.FilterItems ?? new ObservableCollection<FilterItemVm>();

        public ObservableCollection<string> OpenDocuments => _openDocuments;

        public string SelectedDocument
        {
            get => _selectedDocument;
            set
            {
                _selectedDocument = value;
                OnPropertyChanged(nameof(SelectedDocument));
            }
        }

        public string ViewSearchText
        {
            get => _viewSearchText;
            set
            {
                // Unlike FilterSearchText, null is stored as is; the view filter uses
                // IsNullOrEmpty, so null shows all views but whitespace is matched literally.
                _viewSearchText = value;
                OnPropertyChanged(nameof(ViewSearchText));
                ViewItemsView?.Refresh();
            }
        }

        public ObservableCollection<ViewItemVm> AvailableViews => _availableViews;
        public ICollectionView ViewItemsView
        {
            get
            {
                if (_viewItemsView == null)
                {
                    // Uses the default view of AvailableViews, so the filter set here applies to
                    // every binding that shows that collection through its default view.
                    _viewItemsView = CollectionViewSource.GetDefaultView(AvailableViews);
                    _viewItemsView.Filter = f =>
                    {
                        // Only views with IsSelected true pass, then the untrimmed search text is
                        // matched case-insensitively against Label. Because the predicate reads
                        // IsSelected, the view must be refreshed after selection changes, which
                        // SelectAllViewsForApply, SelectViewsByIds and both view commands do.
                        if (!(f is ViewItemVm vm) || !vm.IsSelected) return false;
                        if (string.IsNullOrEmpty(ViewSearchText)) return true;
                        return vm.Label.IndexOf(ViewSearchText, System.StringComparison.OrdinalIgnoreCase) >= 0;
                    };
                }
                return _viewItemsView;
            }
        }
        public void UpdateAvailableViews(List<(string, ElementId, ViewType)> views)
        {
            _dispatcher.Invoke(() =>
            {
                AvailableViews.Clear();
                // Each tuple is title, element id and view type in that order; the previous list
                // and its selections are discarded.
                foreach (var (title, id, type) in views)
                    AvailableViews.Add(new ViewItemVm(title, id, type));
                SetStatus(Lang.T($"Loaded {views.Count} views from backup file",
                    $"Yedek dosyadan {views.Count} görünüm yüklendi"));
            });
        }
        public void UpdateOpenDocuments(List<string> titles)
        {
            _dispatcher.Invoke(() =>
            {
                OpenDocuments.Clear();
                foreach (var t in titles) OpenDocuments.Add(t);
                // Keeps the current selection while its title is still open; otherwise picks the
                // first title, or null when the list is empty, raising SelectedDocument's change
                // notification.
                if (!OpenDocuments.Contains(SelectedDocument))
                    SelectedDocument = OpenDocuments.FirstOrDefault();
            });
        }

        public bool OverwriteExisting
        {
            get => _overwriteExisting;
            set
            {
                _overwriteExisting = value;
                OnPropertyChanged(nameof(OverwriteExisting));
            }
        }
        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }
        /// <summary>
        /// Both status helpers run synchronously on the UI dispatcher, so they can be called from
        /// any thread.
        /// </summary>
        public void SetStatus(string msg) =>
            _dispatcher.Invoke(() => StatusText = msg);

        public void SetError(string msg) =>
            _dispatcher.Invoke(() =>
            {
                StatusText = Lang.T("Error: " + msg, "Hata: " + msg);
                // Clears IsBusy so the UI leaves its busy state before the error message is shown.
                IsBusy = false;
                Msg.Notify(msg, "Filter Copy");
            });

        public void SaveSelectedFiltersToLibrary(string setName)
        {
            // Only checked current-view filters are saved. The emptiness check runs before the
            // name check, so with nothing checked and a blank name the caller gets the selection
            // error.
            var filters = CurrentViewFilters
                .Where(f => f.IsSelected)
                .Select(f => f.Data)
                .ToList();

            if (!filters.Any())
                throw new InvalidOperationException(Lang.T("ex", "Select at least one filter to save"));
            if (string.IsNullOrWhiteSpace(setName))
                throw new InvalidOperationException(Lang.T("ey", "Enter a name for the filter set"));

            // The library is updated first, then the returned set is wrapped and appended, so
            // FilterSets mirrors the library without a full reload.
            var newSet = _libraryManager.AddFilterSet(setName, filters, _docKey);
            FilterSets.Add(new FilterSetVm(newSet));
            SetStatus(Lang.T($"Saved '{setName}' (+{filters.Count})" ,  $"'{setName}' dosyasına {filters.Count} filtre kaydedildi"));
        }

        public void RenameFilterSet(string id, string newName)
        {
            _libraryManager.RenameFilterSet(id, newName);

            // The old item is removed and a new one is inserted at the same index, so the list
            // keeps its order while bindings see a fresh object with the new name; if no item has
            // the id, only the library is renamed.
            var vm = FilterSets.FirstOrDefault(f => f.Id == id);
            if (vm != null)
            {
                var idx = FilterSets.IndexOf(vm);
                FilterSets.RemoveAt(idx);
                var updated = new FilterSetVm(_libraryManager.Library.FilterSets.First(f => f.Id == id));
                FilterSets.Insert(idx, updated);
            }
        }

        public void DeleteFilterSet(string id)
        {
            _libraryManager.DeleteFilterSet(id);

            // The status still reports the deletion when no matching item was in FilterSets.
            var vm = FilterSets.FirstOrDefault(f => f.Id == id);
            if (vm != null)
            {
                FilterSets.Remove(vm);
            }

            SetStatus(Lang.T("mp", "Filter set deleted"));
        }

        public List<FilterSetVm> SelectedFilterSets
        {
            get => _selectedFilterSets;
            set => _selectedFilterSets = value;
        }

        public List<SavedFilter> GetSelectedLibraryFilters()
        {
            // A non-empty multi-selection wins over the single SelectedFilterSet. It is
            // intersected with FilterSets, so the result follows FilterSets order and entries no
            // longer in the list are dropped.
            var sets = (SelectedFilterSets != null && SelectedFilterSets.Count > 0)
                ? FilterSets.Where(fs => SelectedFilterSets.Contains(fs)).ToList()
                : (SelectedFilterSet == null ? new List<FilterSetVm>() : new List<FilterSetVm> { SelectedFilterSet });

            if (sets.Count == 0)
                throw new InvalidOperationException(Lang.T("mq", "Select at least one filter set to import"));

            var filters = new List<SavedFilter>();
            // Track by name
            var seenNames = new HashSet<string>(StringComparer.Ordinal);

            // Names are compared case-sensitively, and the first filter with a given name wins.
            // Null names count as empty, so only one unnamed filter survives. For example, sets A
            // {Walls, Doors} and B {Doors, Floors} give Walls, Doors from A, and Floors.
            foreach (var set in sets)
            {
                foreach (var f in set.Data.Filters)
                {
                    if (seenNames.Add(f.FilterName ?? string.Empty))
                        filters.Add(f);
                }
            }
            return filters;
        }
        public List<SavedFilter> GetFiltersToApply(out int checkedCount, out int setCount)
        {
            var checkedFilters = CurrentViewFilters
                .Where(f => f.IsSelected)
                .Select(f => f.Data)
                .ToList();

            var activeFilterSets = (SelectedFilterSets != null && SelectedFilterSets.Count > 0)
                ? FilterSets.Where(fs => SelectedFilterSets.Contains(fs)).ToList()
                : (SelectedFilterSet == null ? new List<FilterSetVm>() : new List<FilterSetVm> { SelectedFilterSet });

            // Both counts are taken before duplicates are removed, so they report what was
            // selected rather than what will be applied.
            checkedCount = checkedFilters.Count;
            setCount = activeFilterSets.Count;

            // The check is on selections, not on filters, so a selected library set with no
            // filters and nothing checked passes and yields an empty list.
            if (checkedFilters.Count == 0 && activeFilterSets.Count == 0)
                throw new InvalidOperationException(Lang.T("mr", "Select at least one filter to apply (from Current View or Library)"));

            var filters = new List<SavedFilter>();
            // Uniqueness by name across all sources
            var seenNames = new HashSet<string>(StringComparer.Ordinal);

            // Current-view filters are added first, so when a checked filter and a library filter
            // share a name, the current-view one is kept.
            foreach (var f in checkedFilters)
            {
                if (seenNames.Add(f.FilterName ?? string.Empty))
                    filters.Add(f);
            }
            foreach (var set in activeFilterSets)
            {
                foreach (var f in set.Data.Filters)
                {
                    if (seenNames.Add(f.FilterName ?? string.Empty))
                        filters.Add(f);
                }
            }

            return filters;
        }

        public List<ElementId> GetSelectedViewIds()
        {
            // Reads AvailableViews directly rather than ViewItemsView, so selected views hidden by
            // the search text are still returned.
            var viewIds = AvailableViews
                .Where(v => v.IsSelected)
                .Select(v => v.Id)
                .ToList();

            if (!viewIds.Any())
                throw new InvalidOperationException(Lang.T("mv", "Select at least one view to apply filters"));

            return viewIds;
        }

        public int SelectAllViewsForApply(bool select)
        {
            foreach (var vm in AvailableViews) vm.IsSelected = select;
            _viewItemsView?.Refresh();
            // Returns the number of views now selected: all of them, or zero when deselecting.
            return select ? AvailableViews.Count : 0;
        }

        public int SelectViewsByIds(IEnumerable<ElementId> ids)
        {
            // A null sequence becomes empty, which deselects every view and returns 0. Every view
            // is switched on or off, so views not listed lose any earlier selection. The count is
            // taken over AvailableViews, so two entries sharing an id both count.
            var set = new HashSet<ElementId>(ids ?? Enumerable.Empty<ElementId>());
            int matched = 0;
            foreach (var vm in AvailableViews)
            {
                bool on = set.Contains(vm.Id);
                vm.IsSelected = on;
                if (on) matched++;
            }
            _viewItemsView?.Refresh();
            return matched;
        }
        public void ShowApplyResult(int success, List<string> errors)
        {
            _dispatcher.Invoke(() =>
            {
                // IsBusy is cleared on both outcomes before any message is shown.
                IsBusy = false;
                if (errors?.Any() == true)
                {
                    // Duplicate error strings are removed before the count in the status text and
                    // the grouped message lines are built from them.
                    errors = errors.Distinct().ToList();
                    StatusText = Lang.T($"Applied {success} of {errors.Count} filters", $"{errors.Count} filtreden {success} filtre uygulandı");
                    var lines = ReasonGroup.Lines(errors.Distinct(), "Hatalar", 20);
                    Msg.Notify(Lang.T($"Applied {success} of {errors.Count} filters", $"{errors.Count} filtreden {success} filtre uygulandı") + string.Join("\n", lines), "Filter Copy");
                }
                else
                {
                    StatusText = Lang.T($"Applied {success} filters successfully" ,  $"{success} filtre başarıyla uygulandı");
                    Msg.Notify(Lang.T($"Applied {success} filters successfully", $"{success} filtre başarıyla uygulandı"), "Filter Copy");
                }
            });
        }
        public ICommand SelectAllViewsCommand { get; private set; }
        public ICommand DeselectAllViewsCommand { get; private set; }
        public ICommand SelectAllFiltersCommand { get; private set; }
        public ICommand DeselectAllFiltersCommand { get; private set; }
        private void InitializeCommands()
        {
            // Same effect as SelectAllViewsForApply(true) without the count; the refresh lets the
            // selected-only filter on ViewItemsView pick up the change.
            SelectAllViewsCommand = new RelayCommand(_ =>
            {
                foreach (var v in AvailableViews)
                    v.IsSelected = true;
                _viewItemsView?.Refresh();
            });
            DeselectAllViewsCommand = new RelayCommand(_ =>
            {
                foreach (var v in AvailableViews)
                    v.IsSelected = false;
                _viewItemsView?.Refresh();
            });

            // Acts only on the filters passing the current search, so hidden filters keep their
            // checked state.
            SelectAllFiltersCommand = new RelayCommand(_ =>
            {
                foreach (var f in SelectedFilters)
                    f.IsSelected = true;
            });

            DeselectAllFiltersCommand = new RelayCommand(_ =>
            {
                foreach (var f in SelectedFilters.ToList())
                    f.IsSelected = false;
            });
        }

        private void RefreshFilterSets()
        {
            // Rebuilds a wrapper for each library set; it is called only from the constructor,
            // when the list is still empty.
            FilterSets.Clear();
            foreach (var set in _libraryManager.Library.FilterSets)
                FilterSets.Add(new FilterSetVm(set));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every caller in this class passes the name with nameof, so CallerMemberName only
        /// supplies a default.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
