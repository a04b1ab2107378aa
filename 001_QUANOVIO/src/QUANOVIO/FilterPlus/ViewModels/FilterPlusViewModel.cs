/*
 * View model for a WPF filter window that lists Revit elements as a category → family → type tree,
 * lets the user check types and returns their element ids. `_masterCategories` holds the sorted
 * tree the host supplies. `Categories` is either a copy of that list or a search-filtered clone
 * tree, and `DisplayedTypes` shows the types of whichever category is selected. Scope and level
 * toggles, and the refresh command, raise `RefreshRequested`; the host re-reads the model and
 * hands the result back through `ApplyRefreshedData`. `ApplyRequested` fires only after `DoApply`
 * finds checked types with a nonzero element total.
 */
using Autodesk.Revit.DB;
using QUANOVIO.Beam;
using QUANOVIO.FilterPlus.Models;
using QUANOVIO.Shared;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

namespace QUANOVIO.FilterPlus.ViewModels
{
    public class FilterPlusViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Readonly, so refreshes clear and refill this same list in place; checked state, selected
        /// ids and counts are always read from here, never from search clones.
        /// </summary>
        private readonly List<CategoryNode> _masterCategories;
        private ObservableCollection<CategoryNode> _categories;
        private ObservableCollection<TypeNode> _displayedTypes;
        private CategoryNode _selectedCategory;
        private string _searchText = string.Empty;
        private string _statusMessage;
        private int _selectedCount;
        private int _totalCount;
        private ObservableCollection<string> _levels;
        private string _selectedLevel;

        public bool Confirmed { get; private set; }
        public event Action RequestClose;
        public event Action ApplyRequested;
        public event Action RefreshRequested;

        // ── Properties ────────────────────────────────────────
        public ObservableCollection<CategoryNode> Categories
        {
            get => _categories;
            // Replacing the tree also rebuilds the right panel, because `UpdateDisplayedTypes`
            // looks the selected category up again by id in the new collection.
            private set { _categories = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasNoData)); UpdateDisplayedTypes(); }
        }
        public bool HasNoData => _categories == null || _categories.Count == 0;

        public CategoryNode SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // The reference check skips a redundant rebuild when the same node is reassigned.
                if (ReferenceEquals(_selectedCategory, value)) return;
                _selectedCategory = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RightPanelTitle));
                UpdateDisplayedTypes();
            }
        }

        public ObservableCollection<TypeNode> DisplayedTypes
        {
            get => _displayedTypes;
            private set { _displayedTypes = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasNoDisplayedTypes)); OnPropertyChanged(nameof(DisplayedTypeCount)); }
        }
        public bool HasNoDisplayedTypes => _displayedTypes == null || _displayedTypes.Count == 0;
        public int DisplayedTypeCount => _displayedTypes?.Count ?? 0;
        public string RightPanelTitle => _selectedCategory == null
            ? Lang.T("← 왼쪽에서 카테고리를 선택하세요",
                     "← Select a category from the left")
            : _selectedCategory.CategoryName;

        public string SearchText
        {
            get => _searchText;
            // There is no equality check, so every assignment rebuilds `Categories` and with it
            // the right panel.
            set { _searchText = value; OnPropertyChanged(); ApplyFilter(value); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set { _statusMessage = value; OnPropertyChanged(); }
        }

        public int SelectedCount
        {
            get => _selectedCount;
            private set { _selectedCount = value; OnPropertyChanged(); }
        }

        public int TotalCount
        {
            get => _totalCount;
            private set { _totalCount = value; OnPropertyChanged(); }
        }

        public ObservableCollection<string> Levels
        {
            get => _levels;
            private set { _levels = value; OnPropertyChanged(); }
        }

        public string SelectedLevel
        {
            get => _selectedLevel;
            set { _selectedLevel = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Yields null when the first, "all levels" entry is chosen. For example, with levels
        /// ["(All levels)", "L1"], selecting "L1" gives "L1", while selecting "(All levels)" gives
        /// null.
        /// </summary>
        public string? EffectiveLevelName => (_levels != null && _levels.Count > 0 && _selectedLevel != null && _selectedLevel != _levels[0])
                                             ? _selectedLevel : null;

        // ── Scope UI ──────────────────────────────────────────
        // Toggle: project model vs active view.
        private bool _wholeModel;
        public bool WholeModel
        {
            get => _wholeModel;
            set
            {
                if (_wholeModel == value) return;
                _wholeModel = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CurrentViewScope));
                // Changing scope invalidates the collected data, so the host is asked to re-read
                // it.
                RefreshRequested?.Invoke();
            }
        }

        public bool CurrentViewScope
        {
            get => !_wholeModel;
            // Setting false does nothing; setting true clears `WholeModel`, which raises a refresh
            // only if it was set.
            set { if (value) WholeModel = false; }
        }

        private bool _showLevel;
        public bool ShowLevel
        {
            get => _showLevel;
            set
            {
                if (_showLevel == value) return;
                _showLevel = value;
                OnPropertyChanged();
                RefreshRequested?.Invoke();
            }
        }

        private bool _isSelectionMode;
        /// <summary>
        /// When the data came from a selection, the project/view scope toggles do not apply, so the
        /// UI is told they are not selectable.
        /// </summary>
        public bool ScopeSelectable => !_isSelectionMode;

        private void SetScope_FromEnum(CollectScope scope)
        {
            bool sel = scope == CollectScope.Selection;
            // Raises a change only when selection mode actually flips; in the constructor the flag
            // starts false, so non-selection scopes raise nothing.
            if (_isSelectionMode == sel) return;
            _isSelectionMode = sel;
            OnPropertyChanged(nameof(ScopeSelectable));
        }

        public System.Windows.Input.ICommand SelectAllCommand { get; }
        public System.Windows.Input.ICommand ApplyCommand     { get; }
        public System.Windows.Input.ICommand RefreshCommand   { get; }

        // ── Constructor ───────────────────────────────────────
        public FilterPlusViewModel(
            List<CategoryNode> categories,
            CollectScope scope, int sourceCount,
            List<string>? levelNames = null)
        {
            _masterCategories = SortNodes(categories);
            _categories = new ObservableCollection<CategoryNode>(_masterCategories);
            _displayedTypes = new ObservableCollection<TypeNode>();  // empty until user picks a category
            // The "all levels" entry is always at index 0; `EffectiveLevelName` and
            // `ApplyRefreshedData` both depend on that position.
            _levels = new ObservableCollection<string> { Lang.T("(모든 레벨)", "(All levels)") };
            if (levelNames != null)
                foreach (var ln in levelNames) _levels.Add(ln);
            _selectedLevel = _levels[0];

            // Totals the element counts across every type, not the number of type nodes.
            TotalCount = _masterCategories.Sum(c => c.Families.Sum(f => f.Types.Sum(t => t.Count)));

            SetScope_FromEnum(scope);

            // Model scope (project / active view) vs Selection-only mode.
            _wholeModel = scope == CollectScope.AllViews;
            string sourceLabel = scope switch
            {
                CollectScope.CurrentView => Lang.T("현재 뷰", "Active view"),
                CollectScope.Selection   => Lang.T("선택한 객체", "Selection"),
                _                        => Lang.T("프로젝트", "Project"),
            };
            // Argument 1 is the element count and argument 2 the number of type nodes. For
            // example, an active-view read of 120 objects in 8 types gives "Read 120 objects from
            // Active view. 8 types."
            StatusMessage = string.Format(
                Lang.T("{0}: {1}개 객체 읽음. {2}개 타입.",
                       "Read {1} objects from {0}. {2} types."),
                sourceLabel, sourceCount,
                _masterCategories.Sum(c => c.Families.Sum(f => f.Types.Count)));

            SelectAllCommand  = new RelayCommand<string>(DoSelectAll);
            ApplyCommand      = new RelayCommand(DoApply);
            RefreshCommand    = new RelayCommand(DoRefresh);
        }

        private void DoSelectAll(string action)
        {
            // Any argument other than "select" unchecks.
            bool check = action == "select";
            if (string.IsNullOrWhiteSpace(_searchText))
            {
                // Turning everything on or off is a bulk action — not tied to which
                // category the user happens to have open, since the whole point is
                // to bulk-check types spread across many categories.
                foreach (var cat in _masterCategories)
                    cat.IsChecked = check;
            }
            else
            {
                // While a search is active, only the visible clone types change; each clone's
                // handler set up in `ApplyFilter` copies its `IsChecked` back to the master type
                // it was built from.
                foreach (var cat in _categories)
                    foreach (var fam in cat.Families)
                        foreach (var type in fam.Types)
                            type.IsChecked = check;
            }
            // Rebuilds the visible tree from master state so the clones show the new checks, then
            // recounts from master.
            ApplyFilter(_searchText);
            UpdateCount();
        }

        private void DoApply()
        {
            // `SelectedCount` sums element counts, so checked types holding zero elements still
            // block the apply.
            if (SelectedCount == 0)
            {
                StatusMessage = Lang.T("적어도 하나의 타입을 체크해 주세요.",
                                       "Please check at least one type.");
                return;
            }
            Confirmed = true;
            ApplyRequested?.Invoke();
        }

        public void SetStatus(string message) => StatusMessage = message;

        /// <summary>Called after WholeModel/ShowLevel toggled or Revit handler re-reads the data.</summary>
        public void ApplyRefreshedData(List<CategoryNode> categories, CollectScope scope, int sourceCount,
                                       List<string>? levelNames = null)
        {
            if (levelNames != null)
            {
                string? oldLv = _selectedLevel;
                string allLv  = _levels != null && _levels.Count > 0 ? _levels[0]
                                : Lang.T("(모든 레벨)", "(All levels)");
                var newList   = new ObservableCollection<string> { allLv };
                foreach (var ln in levelNames) newList.Add(ln);
                Levels        = newList;
                // Keeps the user's level when it still exists after the refresh, otherwise falls
                // back to "all levels".
                SelectedLevel = (oldLv != null && newList.Contains(oldLv)) ? oldLv : allLv;
            }

            // Preserve previously selected category by id so the right panel reopens
            // the same category after a scope change or refresh.
            int? prevCatId = _selectedCategory?.CategoryId;

            _masterCategories.Clear();
            _masterCategories.AddRange(SortNodes(categories));

            // Written to the field to bypass `ApplyFilter`, since `Categories` is rebuilt below
            // anyway.
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            // Clearing the selection before swapping the tree empties the right panel, so it never
            // lists types from the old data.
            SelectedCategory = null;
            Categories = new ObservableCollection<CategoryNode>(_masterCategories);
            if (prevCatId.HasValue)
                SelectedCategory = _masterCategories.FirstOrDefault(c => c.CategoryId == prevCatId.Value);
            TotalCount = _masterCategories.Sum(c => c.Families.Sum(f => f.Types.Sum(t => t.Count)));
            // Checked state arrives with the new nodes, so the count must be recomputed rather
            // than kept.
            UpdateCount();   // recompute SelectedCount from checked types
            SetScope_FromEnum(scope);

            string sourceLabel = scope switch
            {
                CollectScope.CurrentView => Lang.T("현재 뷰", "Active view"),
                CollectScope.Selection   => Lang.T("선택한 객체", "Selection"),
                _                        => Lang.T("프로젝트", "Project"),
            };
            StatusMessage = string.Format(
                Lang.T("{0}: {1}개 객체 읽음. {2}개 타입.",
                       "Read {1} objects from {0}. {2} types."),
                sourceLabel, sourceCount,
                _masterCategories.Sum(c => c.Families.Sum(f => f.Types.Count)));
        }

        public ICollection<ElementId> GetSelectedElementIds()
        {
            var ids = new List<ElementId>();
            // Walks the master tree, so the result does not depend on the current search, and
            // includes only types whose `IsChecked` is exactly true.
            foreach (var cat in _masterCategories)
                foreach (var fam in cat.Families)
                    foreach (var type in fam.Types)
                        if (type.IsChecked == true)
                            ids.AddRange(type.ElementIds);
            return ids;
        }

        public void UpdateCount()
        {
            // This is an element count; for example, checked types with counts 3 and 5 give 8.
            SelectedCount = _masterCategories
                .SelectMany(c => c.Families)
                .SelectMany(f => f.Types)
                .Where(t => t.IsChecked == true)
                .Sum(t => t.Count);
        }

        // Sort categories → families by name (natural order).
        // Applied whenever master data changes; live search preserves this order too
        // since ApplyFilter iterates _masterCategories top-down.
        private static List<CategoryNode> SortNodes(List<CategoryNode>? cats)
        {
            var cmp      = NaturalStringComparer.Instance;
            // A null input becomes an empty list; a null name sorts as an empty string.
            var sortedCats = (cats ?? new List<CategoryNode>())
                              .OrderBy(c => c.CategoryName ?? "", cmp).ToList();
            foreach (var cat in sortedCats)
            {
                // Only categories and families are ordered here, while types keep their incoming
                // order.
                var sortedFams = cat.Families.OrderBy(f => f.FamilyName ?? "", cmp).ToList();
                // Only rewrite children when the order actually differs.
                if (!sortedFams.SequenceEqual(cat.Families))
                {
                    // The existing `Families` collection is refilled rather than replaced, so
                    // every holder of that collection sees the new order.
                    cat.Families.Clear();
                    foreach (var fam in sortedFams) cat.Families.Add(fam);
                }
            }
            return sortedCats;
        }

        // ── Right panel: types of the selected category ──────
        private void UpdateDisplayedTypes()
        {
            // With nothing selected or no tree, the panel is set to an empty list rather than
            // null.
            if (_selectedCategory == null || _categories == null)
            {
                DisplayedTypes = new ObservableCollection<TypeNode>();
                return;
            }
            // Matching by id rather than by reference lets a selected master node find its clone
            // while a search is active. In that case the panel lists only the clone's matching
            // types.
            var current = _categories.FirstOrDefault(c => c.CategoryId == _selectedCategory.CategoryId);
            var list    = current != null
                          ? current.Families.SelectMany(f => f.Types).ToList()
                          : new List<TypeNode>();
            DisplayedTypes = new ObservableCollection<TypeNode>(list);
        }

        // ── Live search ───────────────────────────────────────
        private void ApplyFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                // A blank or whitespace-only search restores the full master list.
                Categories = new ObservableCollection<CategoryNode>(_masterCategories);
                return;
            }

            // Trimmed and lowercased on both sides, so the match ignores case and outer spaces.
            string lower = filter.Trim().ToLower();
            var filtered = new List<CategoryNode>();

            foreach (var cat in _masterCategories)
            {
                bool catMatch = cat.CategoryName.ToLower().Contains(lower);
                // Clones start expanded so every match is visible, and they copy the current
                // checked state.
                var newCat = new CategoryNode(cat.CategoryId, cat.CategoryName) { IsExpanded = true, IsChecked = cat.IsChecked };

                foreach (var fam in cat.Families)
                {
                    bool famMatch = fam.FamilyName.ToLower().Contains(lower);
                    var newFam = new FamilyNode(fam.FamilyName, newCat) { IsExpanded = true, IsChecked = fam.IsChecked };

                    foreach (var type in fam.Types)
                    {
                        // A category or family name match keeps all of its types; otherwise each
                        // type name is tested. For example, "door" matching the category "Doors"
                        // keeps every type in that category.
                        if (catMatch || famMatch || type.TypeName.ToLower().Contains(lower))
                        {
                            var newType = new TypeNode(type.TypeId, type.TypeName, newFam)
                            { Count = type.Count, IsChecked = type.IsChecked, LevelName = type.LevelName };
                            newType.ElementIds.AddRange(type.ElementIds);
                            var original = type;
                            // Writes back only type-level checks; checks made on cloned category
                            // or family nodes are not forwarded here.
                            newType.PropertyChanged += (s, a) =>
                            {
                                if (a.PropertyName == nameof(TypeNode.IsChecked))
                                    original.IsChecked = newType.IsChecked;
                            };
                            newFam.Types.Add(newType);
                        }
                    }

                    // Families and categories left with no matching types are dropped, so the
                    // filtered tree has no empty branches.
                    if (newFam.Types.Count > 0)
                        newCat.Families.Add(newFam);
                }

                if (newCat.Families.Count > 0)
                    filtered.Add(newCat);
            }

            Categories = new ObservableCollection<CategoryNode>(filtered);
        }

        // ── INotifyPropertyChanged ────────────────────────────
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// The refresh button uses the same event as the scope toggles, leaving the host to re-read
        /// the data.
        /// </summary>
        private void DoRefresh() => RefreshRequested?.Invoke();
    }
}
