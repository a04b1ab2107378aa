/*
 * Loads the views, schedules, sheets, family types and Revit links of a Revit document into
 * observable lists, and exposes filtered, sorted and grouped collection views of them for a bound
 * UI. LoadViews drives a reload: it builds one row per view with a parameter dictionary, adds
 * project-browser folder names as extra parameters, offers every key to the grouping levels,
 * restores saved settings, then regroups and re-sorts. Six grouping levels and five sort levels
 * raise events that regroup or re-sort ViewsView and save settings per document. The
 * isAutoPopulating and suppressSave flags mute those handlers while the code rewrites levels
 * itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Data;
using App.Failures;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;
using static QUANOVIO.Shared.Lang;

namespace QUANOVIO.FindView
{
    public partial class FindViewViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Upper bound on the grouping levels InitGroupingLevels creates. ApplyGrouping adds at
        /// most this many user groups before the fixed Category group, and UseBrowserOrganization
        /// maps browser folder levels only up to this count.
        /// </summary>
        private const int MaxGroupingLevels = 6;

        /// <summary>
        /// Placeholder meaning no data. AddParam and the parameter loop in BuildViewItem drop it,
        /// so a view whose scale, level, phase or discipline reads as this value gets no entry
        /// under that key and is never grouped by it.
        /// </summary>
        private const string NONE_STR        = "-";
        /// <summary>
        /// Keys under which BuildViewItem stores its computed columns in ViewItem.Parameters. They
        /// are written before the view's own Revit parameters, so a Revit parameter with one of
        /// these names is skipped. P_CATEGORY is also the innermost group that ApplyGrouping always
        /// adds.
        /// </summary>
        private const string P_CATEGORY      = "Category";
        private const string P_DISCIPLINE    = "Discipline";
        private const string P_SCALE         = "Scale";
        private const string P_LEVEL         = "Level";
        private const string P_PHASE         = "Phase";
        private const string P_VIEW_TEMPLATE = "View Template";
        private const string P_SHEET_NUMBER  = "Sheet Number";
        private const string P_SHEET_NAME    = "Sheet Name";

        private string searchText = string.Empty;
        private string statusText;

        /// <summary>
        /// Per-document key from FindViewDocSettings.GetKey. LoadViews sets it first, and
        /// SaveSettings and LoadSettings do nothing while it is null or empty.
        /// </summary>
        private string currentDocKey;
        /// <summary>
        /// Re-entrancy guard. While it is true, OnGroupingLevelChanged ignores events, so code that
        /// rewrites several grouping levels in a row regroups and saves once at the end instead of
        /// once per property.
        /// </summary>
        private bool isAutoPopulating;
        /// <summary>
        /// While true, SaveSettings returns at once. It is set while grouping choices are rebuilt
        /// or restored, so intermediate states are not written over the stored configuration.
        /// </summary>
        private bool suppressSave;
        /// <summary>
        /// Deepest project-browser folder path found among views and schedules. Zero means none,
        /// which makes UseBrowserOrganization return false.
        /// </summary>
        private int maxBrowserOrgLevels;

        /// <summary>
        /// Current column and direction for the sheet and schedule tabs. The Toggle*Sort methods
        /// flip the direction when the same column is chosen again and reset it to ascending for a
        /// new column.
        /// </summary>
        private string sheetSortPropName    = "SheetNumber";
        private ListSortDirection sheetSortDir = ListSortDirection.Ascending;
        private string scheduleSortPropName = "Name";
        private ListSortDirection scheduleSortDir = ListSortDirection.Ascending;

        /// <summary>
        /// Source lists holding every loaded row. The ICollectionView properties below wrap them,
        /// and UpdateStatus compares their counts with the filtered counts.
        /// </summary>
        private readonly ObservableCollection<ViewItem> _allViews      = new ObservableCollection<ViewItem>();
        private readonly ObservableCollection<ViewItem> _allSchedules  = new ObservableCollection<ViewItem>();
        private readonly ObservableCollection<SheetItem> _allSheets    = new ObservableCollection<SheetItem>();
        private readonly ObservableCollection<FamilySymbolItem> _allFamilies = new ObservableCollection<FamilySymbolItem>();
        private readonly ObservableCollection<RevitLinkItem>    _allLinks    = new ObservableCollection<RevitLinkItem>();

        private string   _familySortPropName = "Name";
        private ListSortDirection _familySortDir = ListSortDirection.Ascending;
        private string   _linkSortPropName   = "Name";
        private ListSortDirection _linkSortDir   = ListSortDirection.Ascending;

        /// <summary>
        /// Filtered and sorted wrappers bound by the UI. All five are set in the constructor, which
        /// the SearchText setter relies on when it refreshes ViewsView and SchedulesView without a
        /// null check.
        /// </summary>
        public ICollectionView ViewsView     { get; private set; }
        public ICollectionView SchedulesView { get; private set; }
        public ICollectionView SheetsView    { get; private set; }
        public ICollectionView FamiliesView  { get; private set; }
        public ICollectionView LinksView     { get; private set; }

        /// <summary>
        /// Fixed-size chains built once in the constructor. Their PropertyChanged events drive
        /// regrouping, re-sorting and saving.
        /// </summary>
        public ObservableCollection<GroupingLevel> GroupingLevels { get; private set; }
        public ObservableCollection<SortLevel>     SortLevels     { get; private set; }

        public string SearchText
        {
            get => searchText;
            set
            {
                // Every list shares this one search string, so each view is refreshed to re-run
                // its filter, and the status counts are recomputed afterwards.
                searchText = value;
                OnPropertyChanged(nameof(SearchText));
                ViewsView.Refresh();
                SchedulesView.Refresh();
                SheetsView?.Refresh();
                FamiliesView?.Refresh();
                LinksView?.Refresh();
                UpdateStatus();
            }
        }

        public string StatusText
        {
            get => statusText;
            private set { statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }

        private bool isGroupingPanelOpen;
        public bool IsGroupingPanelOpen
        {
            get => isGroupingPanelOpen;
            set
            {
                isGroupingPanelOpen = value;
                OnPropertyChanged(nameof(IsGroupingPanelOpen));
                // The label is computed from the flag, so its change must be raised here or the
                // bound caption would keep its old text.
                OnPropertyChanged(nameof(GroupingPanelToggleLabel));
            }
        }

        public string GroupingPanelToggleLabel => isGroupingPanelOpen ? T("▲ Hide options", "▲ Скрыть настройки") : T("▼ Grouping & Sort", "▼ Группировка и Сортировка");

        private bool isEditMode;
        public bool IsEditMode
        {
            get => isEditMode;
            set
            {
                isEditMode = value;
                OnPropertyChanged(nameof(IsEditMode));
                // EditModeLabel is derived from isEditMode and has no setter of its own, so its
                // change is raised together with the flag.
                OnPropertyChanged(nameof(EditModeLabel));
            }
        }

        public string EditModeLabel => isEditMode ? T("✎ Edit Mode ON", "✎ Режим Редактирования ВКЛ") : T("✎ Edit Mode OFF", "✎ Режим Редактирования ВЫКЛ");
        /// <summary>
        /// Direction of the first enabled sort level, or null when no level is enabled. ToggleSort
        /// raises a change for it after RefreshSortIndicators edits level one.
        /// </summary>
        public ListSortDirection? SortDirection =>
            SortLevels?.FirstOrDefault(x => x.IsEnabled)?.Direction;
        /// <summary>
        /// Expose the per-tab direction fields. Each Toggle*Sort method raises a change for its own
        /// property after updating its field.
        /// </summary>
        public ListSortDirection? ScheduleSortDirection => scheduleSortDir;
        public ListSortDirection? SheetSortDirection => sheetSortDir;
        public ListSortDirection? FamilySortDirection => _familySortDir;
        public ListSortDirection? LinkSortDirection => _linkSortDir;
        public IReadOnlyList<SortColumnItem> AllSortColumns => SortColumnItem.All;

        /// <summary>
        /// Sets up the level chains and the five collection views with their filters, grouping and
        /// initial sorts. No document data is loaded until LoadViews runs.
        /// </summary>
        public FindViewViewModel()
        {
            // The level chains must exist before ViewsView is configured, because ApplyGrouping
            // and ApplyMultiSort read GroupingLevels and SortLevels.
            InitGroupingLevels();
            InitSortLevels();

            // ViewsView is the default view of _allViews. The other lists get their views from new
            // CollectionViewSource objects, so their filters and sorts stay separate from any
            // default view of those collections.
            ViewsView = CollectionViewSource.GetDefaultView(_allViews);
            ViewsView.Filter = FilterViews;
            ApplyGrouping();
            ApplyMultiSort();

            var schedSrc = new CollectionViewSource { Source = _allSchedules };
            SchedulesView = schedSrc.View;
            SchedulesView.Filter = FilterSchedules;
            // With a null level list, ViewItemComparer2 compares only by Name, so schedules start
            // sorted by name. The SortDescription branch gives the same order when the view is not
            // a ListCollectionView.
            var lcv = SchedulesView as ListCollectionView;
            if (lcv != null)
                lcv.CustomSort = new ViewItemComparer2(null);
            else
                SchedulesView.SortDescriptions.Add(
                    new SortDescription("Name", ListSortDirection.Ascending));

            var sheetSrc = new CollectionViewSource { Source = _allSheets };
            SheetsView = sheetSrc.View;
            SheetsView.Filter = FilterSheets;
            SheetsView.SortDescriptions.Add(
                new SortDescription("SheetNumber", ListSortDirection.Ascending));

            var famSrc = new CollectionViewSource { Source = _allFamilies };
            FamiliesView = famSrc.View;
            FamiliesView.Filter = FilterFamilies;
            // Families are grouped by category and then by kind. The sort descriptions start with
            // the same two properties so each group's rows stay together, then sort by type name
            // inside a group.
            FamiliesView.GroupDescriptions.Add(
                new PropertyGroupDescription("FamilyCategory"));
            FamiliesView.GroupDescriptions.Add(
                new PropertyGroupDescription("FamilyKind"));
            FamiliesView.SortDescriptions.Add(
                new SortDescription("FamilyCategory", ListSortDirection.Ascending));
            FamiliesView.SortDescriptions.Add(
                new SortDescription("FamilyKind", ListSortDirection.Ascending));
            FamiliesView.SortDescriptions.Add(
                new SortDescription("Name", ListSortDirection.Ascending));

            var linkSrc = new CollectionViewSource { Source = _allLinks };
            LinksView = linkSrc.View;
            LinksView.Filter = FilterLinks;
            LinksView.SortDescriptions.Add(
                new SortDescription("Name", ListSortDirection.Ascending));
        }

        /// <summary>
        /// Creates MaxGroupingLevels levels with Priority 1 to 6. Only the first starts selectable;
        /// UpdateCanSelectChain opens later levels as the ones before them become enabled.
        /// </summary>
        private void InitGroupingLevels()
        {
            GroupingLevels = new ObservableCollection<GroupingLevel>();
            for (int i = 1; i <= MaxGroupingLevels; i++)
            {
                // The for-loop variable is a single variable shared by all iterations, so the
                // zero-based index is copied here. Without the copy, every handler would see the
                // final value of i.
                int capture = i - 1;
                var gl = new GroupingLevel { Priority = i };
                gl.CanSelect = (i == 1);
                gl.PropertyChanged += (s, e) => OnGroupingLevelChanged(capture, e.PropertyName);
                GroupingLevels.Add(gl);
            }
        }

        /// <summary>
        /// Builds five sort levels, each preset to the column at the same position in
        /// SortColumnItem.All, so that list needs at least five entries. Only level one starts
        /// enabled, and all start ascending.
        /// </summary>
        private void InitSortLevels()
        {
            SortLevels = new ObservableCollection<SortLevel>();
            var all = SortColumnItem.All.ToList();
            for (int i = 1; i <= 5; i++)
            {
                var sl = new SortLevel
                {
                    Priority = i,
                    IsEnabled = (i == 1),
                    SelectedColumn = all[i - 1],
                    Direction = ListSortDirection.Ascending
                };
                // Any property change on a sort level re-sorts ViewsView and saves, except a
                // change to Description, as OnAnyLevelChanged shows.
                sl.PropertyChanged += OnAnyLevelChanged;
                SortLevels.Add(sl);
            }
        }

        /// <summary>
        /// Reloads a document's views and schedules and rebuilds everything that depends on them.
        /// The order matters. BuildViewItem needs the sheet map. Browser-organization keys must be
        /// on the items before the available parameters are collected. Saved settings can only be
        /// matched against those parameters once they exist. Sheets and links are reloaded at the
        /// end; families are not, because LoadFamilies is called separately.
        /// </summary>
        public void LoadViews(Document doc)
        {
            // Set first, so any save during this reload goes to this document's settings.
            currentDocKey = FindViewDocSettings.GetKey(doc);
            _allViews.Clear();
            _allSchedules.Clear();

            // Built once and shared by all views, so BuildViewItem does a dictionary lookup
            // instead of scanning sheets for each view.
            var viewSheetMap = BuildViewSheetMap(doc);

            try
            {
                var viewEls = new FilteredElementCollector(doc)
                    .OfClass(typeof(View)).Cast<View>().ToList();

                foreach (var view in viewEls)
                {
                    // Each view has its own try block, so a failing view is skipped while the rest
                    // still load. The outer try keeps a collector failure from stopping the
                    // reload.
                    try
                    {
                        if (view == null) continue;
                        bool isTemplate = false;
                        // If reading IsTemplate throws, isTemplate stays false and the view is
                        // kept.
                        try { isTemplate = view.IsTemplate; } catch { }
                        if (isTemplate) continue;

                        var item = BuildViewItem(view, doc, viewSheetMap);
                        if (item == null) continue;
                        // Schedules go to their own list. Every other non-template view returned
                        // by the collector goes to _allViews.
                        if (view is ViewSchedule) _allSchedules.Add(item);
                        else _allViews.Add(item);
                    }
                    catch { }
                }
            }
            catch { }

            EnumerateBrowserOrganizationParameters(doc);

            // Replacing the available parameter lists may change level selections. Blocking saves
            // here stops that from overwriting the stored settings before LoadSettings reads them.
            suppressSave = true;
            PapulateAvailableParameters();
            suppressSave = false;

            // LoadSettings runs with grouping events muted, so the refresh, ApplyGrouping and
            // ApplyMultiSort calls that follow are what make the restored levels take effect on
            // the views.
            LoadSettings();

            ViewsView.Refresh();
            SchedulesView.Refresh();
            ApplyGrouping();
            ApplyMultiSort();
            LoadSheets(doc);
            LoadLinks(doc);
            UpdateStatus();
        }

        /// <summary>
        /// Rebuilds the sheet rows with number, name, latest-listed revision, drawn-by and
        /// checked-by values, and the viewport count. Input is ordered by sheet number ignoring
        /// case, but SheetsView applies its own sort on top.
        /// </summary>
        public void LoadSheets(Document doc)
        {
            _allSheets.Clear();
            try
            {
                var sheetEls = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .OrderBy(sheet => sheet.SheetNumber, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (var sheet in sheetEls)
                {
                    try
                    {
                        // The revision fields stay empty when the sheet has no revisions or
                        // reading them fails.
                        string revNum = string.Empty, revDate = string.Empty;
                        try
                        {
                            var revIds = sheet.GetAllRevisionIds();
                            if (revIds != null && revIds.Count > 0)
                            {
                                // Takes the last id in the list GetAllRevisionIds returns. With
                                // ids r1, r2, r3, the row shows the number and date of r3.
                                var rev = doc.GetElement(revIds[revIds.Count - 1]) as Revision;
                                if (rev != null)
                                {
                                    revNum = rev.RevisionNumber ?? string.Empty;
                                    revDate = rev.RevisionDate ?? string.Empty;
                                }
                            }
                        }
                        catch { }

                        int vpCount = 0;
                        // ViewCount is the number of viewports on the sheet. It is zero when the
                        // call fails or returns null.
                        try { vpCount = sheet.GetAllViewports()?.Count ?? 0; } catch { }

                        _allSheets.Add(new SheetItem
                        {
                            Id = sheet.Id,
                            Name = sheet.Name ?? string.Empty,
                            SheetNumber = sheet.SheetNumber ?? string.Empty,
                            Revision = revNum,
                            RevisionDate = revDate,
                            DrawnBy = ReadStr(sheet, BuiltInParameter.SHEET_DRAWN_BY),
                            CheckedBy = ReadStr(sheet, BuiltInParameter.SHEET_CHECKED_BY),
                            ViewCount = vpCount,
                            RevitSheet = sheet
                        });
                    }
                    catch { }
                }
            }
            catch { }
            SheetsView?.Refresh();
        }

        /// <summary>
        /// Lists every family type as one row; FamiliesView groups the rows later by category and
        /// kind. A family with no types still gets a single placeholder row so it appears in the
        /// list. Unlike LoadSheets and LoadLinks, this method is not called from LoadViews, and it
        /// updates the status line itself.
        /// </summary>
        public void LoadFamilies(Document doc)
        {
            _allFamilies.Clear();
            try
            {
                var families = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .OrderBy(f => f.FamilyCategory?.Name ?? string.Empty,
                             StringComparer.OrdinalIgnoreCase)
                    .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (var family in families)
                {
                    try
                    {
                        // Families without a category are collected under one shared label.
                        string catName  = family.FamilyCategory?.Name
                                          ?? "(Without category)";
                        string famKind;
                        // Kind is decided in this order: an in-place family is reported as
                        // In-place even if it is also editable. Only the other families are split
                        // into Editable and Loadable.
                        if (family.IsInPlace)
                            famKind = "In-place";
                        else if (family.IsEditable)
                            famKind = "Editable";
                        else
                            famKind = "Loadable";

                        var symbolIds = family.GetFamilySymbolIds();
                        if (symbolIds == null || symbolIds.Count == 0)
                        {
                            // The placeholder row uses the family's own id and a null RevitSymbol,
                            // so code that uses these rows must allow for a missing symbol.
                            _allFamilies.Add(new FamilySymbolItem
                            {
                                Id             = family.Id,
                                Name           = "(no types)",
                                FamilyName     = family.Name ?? string.Empty,
                                FamilyCategory = catName,
                                FamilyKind     = famKind,
                                IsEditable     = family.IsEditable,
                                RevitFamily    = family,
                                RevitSymbol    = null
                            });
                            continue;
                        }

                        foreach (var symId in symbolIds)
                        {
                            try
                            {
                                var sym = doc.GetElement(symId) as FamilySymbol;
                                if (sym == null) continue;
                                // One row per type. All rows of a family share its name, category,
                                // kind and RevitFamily.
                                _allFamilies.Add(new FamilySymbolItem
                                {
                                    Id             = sym.Id,
                                    Name           = sym.Name ?? string.Empty,
                                    FamilyName     = family.Name ?? string.Empty,
                                    FamilyCategory = catName,
                                    FamilyKind     = famKind,
                                    IsEditable     = family.IsEditable,
                                    RevitFamily    = family,
                                    RevitSymbol    = sym
                                });
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            FamiliesView?.Refresh();
            UpdateStatus();
        }

        /// <summary>
        /// Lists each Revit link type once, with its load status, its file name and one placed
        /// instance when any exists.
        /// </summary>
        public void LoadLinks(Document doc)
        {
            _allLinks.Clear();
            try
            {
                var linkTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkType))
                    .Cast<RevitLinkType>()
                    .ToList();

                // Instances are grouped by type id and only the first of each group is kept, so
                // ToDictionary gets unique keys even when a link is placed several times. A type
                // with no placed instance gets a null Instance.
                var instances = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .Cast<RevitLinkInstance>()
                    .GroupBy(i => i.GetTypeId())
                    .ToDictionary(g => g.Key, g => g.First());

                foreach (var linkType in linkTypes)
                {
                    try
                    {
                        // This local hides the statusText field, so the link status never touches
                        // StatusText.
                        string statusText;
                        try
                        {
                            var status = linkType.GetLinkedFileStatus();
                            switch (status)
                            {
                                case LinkedFileStatus.Loaded: statusText = "Loaded"; break;
                                case LinkedFileStatus.Unloaded: statusText = "Not loaded"; break;
                                case LinkedFileStatus.NotFound: statusText = "Not found"; break;
                                // Statuses other than the three named ones show the enum's own
                                // name.
                                default: statusText = linkType.GetLinkedFileStatus().ToString(); break;
                            }
                        }
                        catch { statusText = "Undefined"; }

                        string linkPath = string.Empty;
                        try
                        {
                            var extRef = linkType.GetExternalFileReference();
                            if (extRef != null)
                            {
                                // The absolute path is reduced to its file name. If GetFileName
                                // throws, the full user-visible path is kept; if anything before
                                // that fails, the path stays empty.
                                linkPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(
                                    extRef.GetAbsolutePath());
                                try { linkPath = System.IO.Path.GetFileName(linkPath); } catch { }
                            }
                        }
                        catch { }

                        instances.TryGetValue(linkType.Id, out var firstInstance);

                        _allLinks.Add(new RevitLinkItem
                        {
                            Id       = linkType.Id,
                            Name     = linkType.Name ?? string.Empty,
                            Status   = statusText,
                            LinkPath = linkPath,
                            LinkType = linkType,
                            Instance = firstInstance
                        });
                    }
                    catch { }
                }
            }
            catch { }
            LinksView?.Refresh();
        }

        /// <summary>
        /// Parameter key for a browser folder level: the text returned by T followed by the
        /// one-based level number, so index 0 gives a key ending in 1 and index 2 one ending in 3.
        /// The folder enumeration and UseBrowserOrganization both build keys here, so the keys they
        /// use always match.
        /// </summary>
        private static string BrowserOrgParamName(int idx) => T("BrowserOrgLevel", "УровеньДиспетчераПроекта") + (idx + 1);

        /// <summary>
        /// Copies each view's and schedule's current project-browser folder path into its
        /// Parameters under the level keys, and records the deepest path in maxBrowserOrgLevels.
        /// For example, folders A then B store A under level 1 and B under level 2, giving a depth
        /// of 2.
        /// </summary>
        private void EnumerateBrowserOrganizationParameters(Document doc)
        {
            maxBrowserOrgLevels = 0;
            try
            {
                var bo = BrowserOrganization.GetCurrentBrowserOrganizationForViews(doc);
                if (bo == null) return;

                foreach (var item in _allViews.Concat(_allSchedules))
                {
                    try
                    {
                        var folderItems = bo.GetFolderItems(item.Id);
                        // A view with no folder items is skipped in this pass and padded in the
                        // next.
                        if (folderItems == null) continue;
                        for (int i = 0; i < folderItems.Count; i++)
                            item.Parameters[BrowserOrgParamName(i)] = folderItems[i].Name ?? string.Empty;
                        maxBrowserOrgLevels = Math.Max(maxBrowserOrgLevels, folderItems.Count);
                    }
                    catch { }
                }

                // This second pass pads shallower items with empty values up to the deepest level,
                // so every item has every level key and PapulateAvailableParameters sees the full
                // set. An item with one folder when the maximum is 3 gets empty values for levels
                // 2 and 3.
                foreach (var item in _allViews.Concat(_allSchedules))
                    for (int i = 0; i < maxBrowserOrgLevels; i++)
                    {
                        if (!item.Parameters.ContainsKey(BrowserOrgParamName(i)))
                            item.Parameters[BrowserOrgParamName(i)] = string.Empty;
                    }
            }
            catch { }
        }

        /// <summary>
        /// Switches grouping to the project-browser folder levels. Grouping level i takes folder
        /// level i while i is below the found depth and the level offers that key; every other
        /// level is reset and locked. Returns false without changing anything when no folder levels
        /// were found, and true otherwise.
        /// </summary>
        public bool UseBrowserOrganization()
        {
            if (maxBrowserOrgLevels == 0) return false;

            // Muting the per-level handler means the property changes below produce one regroup
            // and one save at the end, instead of one per change.
            isAutoPopulating = true;
            try
            {
                for (int i = 0; i < GroupingLevels.Count; i++)
                {
                    var lvl = GroupingLevels[i];
                    if (i < maxBrowserOrgLevels && lvl.AvailableParameters.Contains(BrowserOrgParamName(i)))
                    {
                        lvl.SelectedParameter = BrowserOrgParamName(i);
                        // Folder names are grouped by their whole value, not by leading
                        // characters.
                        lvl.UseAllChars = true;
                    }
                    else
                    {
                        lvl.Reset(canSelect: false);
                    }
                }
                UpdateCanSelectChain();
            }
            finally { isAutoPopulating = false; }

            ApplyGrouping();
            SaveSettings();
            return true;
        }

        /// <summary>
        /// Collects the union of parameter keys across views and schedules, sorted by the default
        /// string order, and gives the same list to every grouping level.
        /// </summary>
        private void PapulateAvailableParameters()
        {
            var paramNames = new HashSet<string>();
            foreach (var item in _allViews.Concat(_allSchedules))
                foreach (string key in item.Parameters.Keys)
                    paramNames.Add(key);

            var sorted = paramNames.OrderBy(n => n).ToList();
            foreach (var level in GroupingLevels)
                level.UpdateAvailableParameters(sorted);
        }

        /// <summary>
        /// Maps each placed view's id to the number and name of the sheet it sits on. If a view is
        /// found on more than one sheet, the sheet processed last wins, because the indexer
        /// overwrites earlier entries. Views that are on no sheet have no entry.
        /// </summary>
        private Dictionary<ElementId, Tuple<string, string>> BuildViewSheetMap(Document doc)
        {
            var map = new Dictionary<ElementId, Tuple<string, string>>();
            try
            {
                var sheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>().ToList();

                foreach (var sheet in sheets)
                {
                    try
                    {
                        if (sheet == null) continue;
                        var vpIds = sheet.GetAllViewports();
                        if (vpIds == null) continue;
                        foreach (var vpId in vpIds)
                        {
                            try
                            {
                                var vp = doc.GetElement(vpId) as Viewport;
                                if (vp?.ViewId != null)
                                    map[vp.ViewId] = Tuple.Create(sheet.SheetNumber ?? string.Empty,
                                                                  sheet.Name        ?? string.Empty);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Builds one row. It reads the fixed columns through the Get* helpers, stores the
        /// meaningful ones in Parameters under the P_ keys, then adds the view's own Revit
        /// parameters.
        /// </summary>
        private ViewItem BuildViewItem(View view, Document doc,
                                        Dictionary<ElementId, Tuple<string, string>> viewSheetMap)
        {
            // Views not found in the sheet map keep empty sheet fields, which AddParam then leaves
            // out of Parameters.
            string sheetNum  = string.Empty;
            string sheetName = string.Empty;
            Tuple<string, string> sheetInfo;
            if (view.Id != null &&
                viewSheetMap.TryGetValue(view.Id, out sheetInfo))
            {
                sheetNum  = sheetInfo.Item1;
                sheetName = sheetInfo.Item2;
            }

            // <None> means no template is assigned or the template could not be read. AddParam
            // drops it, so such views have no View Template key.
            string template = "<None>";
            try
            {
                if (view.ViewTemplateId != null &&
                    view.ViewTemplateId != ElementId.InvalidElementId)
                {
                    var tmpl = doc.GetElement(view.ViewTemplateId) as View;
                    if (tmpl != null)
                        template = tmpl.Name ?? "<None>";
                }
            }
            catch { }

            var item = new ViewItem
            {
                Id           = view.Id,
                Name         = view.Name ?? string.Empty,
                Category     = GetCategoryName(view),
                ViewTypeName = GetViewTypeName(view, doc),
                Scale        = GetScale(view),
                Level        = GetViewLevel(view),
                Phase        = GetPhase(view, doc),
                ViewTemplate = template,
                SheetNumber  = sheetNum,
                SheetName    = sheetName,
                Discipline   = GetDiscipline(view),
                RevitView    = view
            };

            AddParam(item, P_CATEGORY, item.Category);
            AddParam(item, P_DISCIPLINE, item.Discipline);
            AddParam(item, P_SCALE, item.Scale);
            AddParam(item, P_LEVEL, item.Level);
            AddParam(item, P_PHASE, item.Phase);
            AddParam(item, P_VIEW_TEMPLATE, item.ViewTemplate);
            AddParam(item, P_SHEET_NUMBER, item.SheetNumber);
            AddParam(item, P_SHEET_NAME, item.SheetName);

            try
            {
                foreach (Autodesk.Revit.DB.Parameter p in view.Parameters)
                {
                    try
                    {
                        if (p?.Definition == null) continue;
                        string pName = p.Definition.Name;
                        if (string.IsNullOrEmpty(pName)) continue;
                        // The first value wins. A name already present, from the fixed keys or an
                        // earlier parameter of the same name, is not replaced.
                        if (item.Parameters.ContainsKey(pName)) continue;

                        string pVal = ReadParamValue(p, doc);
                        // Empty and placeholder values are not stored, so grouping by a parameter
                        // only sees views that actually have a value for it.
                        if (!string.IsNullOrEmpty(pVal) && pVal != NONE_STR)
                            item.Parameters[pName] = pVal;
                    }
                    catch { }
                }
            }
            catch { }

            return item;
        }

        /// <summary>
        /// Stores a value only when it carries data. Empty strings, the NONE_STR placeholder and
        /// &lt;None&gt; are all skipped, leaving the key absent for that view.
        /// </summary>
        private static void AddParam(ViewItem item, string key, string val)
        {
            if (!string.IsNullOrEmpty(val) && val != NONE_STR && val != "<None>")
                item.Parameters[key] = val;
        }

        /// <summary>
        /// Turns a parameter into display text according to its storage type. Integer uses the
        /// formatted value when there is one and otherwise the raw number, so 3 with no formatted
        /// text returns 3. Double returns only the formatted value, which may be null. ElementId
        /// returns the referenced element's name, or null for an invalid id or a missing element.
        /// Other storage types and any exception give null, which the caller treats as no value.
        /// </summary>
        private static string ReadParamValue(Autodesk.Revit.DB.Parameter p, Document doc)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:  return p.AsString();
                    case StorageType.Integer: return p.AsValueString() ?? p.AsInteger().ToString();
                    case StorageType.Double:  return p.AsValueString();
                    case StorageType.ElementId:
                        var eid = p.AsElementId();
                        if (eid == null || eid == ElementId.InvalidElementId) return null;
                        var el = doc.GetElement(eid);
                        return el?.Name;
                    default: return null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Sheets and schedules are tested by type before ViewType, so they get those labels
        /// whatever their ViewType is. View types not listed fall back to the enum name.
        /// </summary>
        private string GetCategoryName(View view)
        {
            try
            {
                return view switch
                {
                    ViewSheet => "Sheet",
                    ViewSchedule => "Schedule",
                    _ => view.ViewType switch
                    {
                        ViewType.FloorPlan => "Floor Plan",
                        ViewType.CeilingPlan => "Ceiling Plan",
                        ViewType.Elevation => "Elevation",
                        ViewType.Section => "Section",
                        ViewType.ThreeD => "3D View",
                        ViewType.Detail => "Detail",
                        ViewType.DraftingView => "Drafting View",
                        ViewType.Legend => "Legend",
                        ViewType.EngineeringPlan => "Engineering Plan",
                        ViewType.AreaPlan => "Area Plan",
                        _ => view.ViewType.ToString()
                    }
                };
            }
            catch { return NONE_STR; }
        }

        /// <summary>
        /// Name of the view's family type, or an empty string when the type element is not a
        /// ViewFamilyType or cannot be read.
        /// </summary>
        private string GetViewTypeName(View view, Document doc)
        {
            try
            {
                return (doc.GetElement(view.GetTypeId()) as ViewFamilyType)?.Name
                    ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Formats the view scale as 1:n, so a scale of 100 gives 1:100. Sheets, schedules,
        /// non-positive scales and failures give the placeholder.
        /// </summary>
        private string GetScale(View view)
        {
            if (view is ViewSheet || view is ViewSchedule) return NONE_STR;
            try
            {
                int s = view.Scale;
                return s > 0 ? $"1:{s}" : NONE_STR;
            }
            catch { return NONE_STR; }
        }

        /// <summary>
        /// Plan views use their generating level. Other views try a parameter named Associated
        /// Level, then one named Этаж, and give the placeholder if neither has a string value. A
        /// parameter that exists with an empty string is returned as empty, which AddParam later
        /// skips.
        /// </summary>
        private string GetViewLevel(View view)
        {
            try
            {
                if (view is ViewPlan vp)
                    return vp.GenLevel?.Name ?? NONE_STR;
                var param = view.LookupParameter("Associated Level")?.AsString();
                if (param == null)
                    param = view.LookupParameter("Этаж")?.AsString() ?? NONE_STR;
                return param;
            }
            catch { return NONE_STR; }
        }

        /// <summary>
        /// Reads the view's phase element id and returns that phase's name. A missing parameter, an
        /// invalid id or an element that is not a Phase gives the placeholder.
        /// </summary>
        private string GetPhase(View view, Document doc)
        {
            try
            {
                var param = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
                if (param == null) return NONE_STR;
                var eid = param.AsElementId();
                if (eid == null || eid == ElementId.InvalidElementId) return NONE_STR;
                var phase = doc.GetElement(eid) as Phase;
                return phase?.Name ?? NONE_STR;
            }
            catch { return NONE_STR; }
        }

        /// <summary>
        /// Maps the stored discipline integer to a label. The values 1, 2, 4, 8, 0x10 and 0xFFF
        /// have fixed English names here; any other value uses the parameter's formatted text.
        /// Sheets and schedules get the placeholder.
        /// </summary>
        private string GetDiscipline(View view)
        {
            if (view is ViewSheet || view is ViewSchedule) return NONE_STR;
            try
            {
                var param = view.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
                if (param == null) return NONE_STR;
                int val = param.AsInteger();
                switch (val)
                {
                    case 1:    return "Architectural";
                    case 2:    return "Structural";
                    case 4:    return "Mechanical";
                    case 8:    return "Electrical";
                    case 0x10: return "Plumbing";
                    case 0xFFF: return "Coordination";
                    default:   return param.AsValueString() ?? NONE_STR;
                }
            }
            catch { return NONE_STR; }
        }

        /// <summary>
        /// Rebuilds the group descriptions of ViewsView from the grouping levels in order, then
        /// always adds Category as the innermost group. The loop stops at the first level that is
        /// disabled, empty or &lt;None&gt;, so later levels are ignored even if they are set. For
        /// example, levels Phase, Level and then an empty level give the groups Phase, Level,
        /// Category.
        /// </summary>
        public void ApplyGrouping()
        {
            // Returns early when ViewsView has not been created yet.
            if (ViewsView == null) return;

            ViewsView.GroupDescriptions.Clear();

            foreach (var level in GroupingLevels)
            {
                if (!level.IsEnabled) break;
                string prop = level.SelectedParameter;
                if (string.IsNullOrEmpty(prop)) break;
                if (prop == "<None>") break;

                IValueConverter converter;
                // UseAllChars selects which converter builds the group key from the parameter.
                // When it is off, the level's LeadingCharCount is passed to the converter as well.
                if (!level.UseAllChars)
                    converter = new ViewParameterLeadingCharsConverter(prop, level.LeadingCharCount);
                else
                    converter = new ViewParameterGroupConverter(prop);

                var gd = new PropertyGroupDescription(null, converter);
                // Only the user-chosen levels get GroupNameComparer; the final Category group
                // keeps the default group order.
                gd.CustomSort = new GroupNameComparer();
                ViewsView.GroupDescriptions.Add(gd);
            }

            ViewsView.GroupDescriptions.Add(
                new PropertyGroupDescription(null,
                    new ViewParameterGroupConverter(P_CATEGORY)));

            UpdateStatus();
        }

        /// <summary>
        /// Resets the given level and every level after it, leaves only the cleared level
        /// selectable, then regroups and saves once. An index outside the list does nothing.
        /// </summary>
        public void ClearGroupingLevel(int levelIdx)
        {
            if (levelIdx < 0 || levelIdx >= GroupingLevels.Count) return;

            // The flag stops each Reset from triggering its own regroup and save through
            // OnGroupingLevelChanged.
            isAutoPopulating = true;
            try
            {
                for (int i = levelIdx; i < GroupingLevels.Count; i++)
                    GroupingLevels[i].Reset(canSelect: (i == levelIdx));

                UpdateCanSelectChain();
            }
            finally { isAutoPopulating = false; }
            ApplyGrouping();
            SaveSettings();
        }

        /// <summary>
        /// A level can be selected when it is the first one or the level before it is enabled, so
        /// choices open one step at a time down the chain.
        /// </summary>
        private void UpdateCanSelectChain()
        {
            for (int i = 0; i < GroupingLevels.Count; i++)
                GroupingLevels[i].CanSelect = (i == 0) || GroupingLevels[i - 1].IsEnabled;
        }

        /// <summary>
        /// Handles a change on grouping level levelIdx. Only the selected parameter, the
        /// whole-value flag and the character count matter; other properties are ignored. Choosing
        /// a new parameter resets all deeper levels, because their choices were made under the old
        /// one. Every relevant change then regroups and saves.
        /// </summary>
        private void OnGroupingLevelChanged(int levelIdx, string propName)
        {
            // Changes made while the flag is set come from the code itself and are ignored here;
            // the code that set the flag regroups once afterwards.
            if (isAutoPopulating) return;
            if (propName != nameof(GroupingLevel.SelectedParameter) &&
                propName != nameof(GroupingLevel.UseAllChars) &&
                propName != nameof(GroupingLevel.LeadingCharCount))
                return;

            // Set while the deeper levels are reset, so their own change events return at the
            // guard above.
            isAutoPopulating = true;
            try
            {
                if (propName == nameof(GroupingLevel.SelectedParameter))
                {
                    for (int i = levelIdx + 1; i < GroupingLevels.Count; i++)
                        GroupingLevels[i].Reset(false);
                    UpdateCanSelectChain();
                }
            }
            finally { isAutoPopulating = false; }

            ApplyGrouping();
            SaveSettings();
        }

        /// <summary>
        /// Writes all six grouping levels and all five sort levels, enabled or not, as snapshots
        /// for the current document. A sort level without a column is saved as Name.
        /// </summary>
        private void SaveSettings()
        {
            if (suppressSave || string.IsNullOrEmpty(currentDocKey)) return;

            var config = new FindViewDocConfig();
            foreach (var level in GroupingLevels)
            {
                config.Grouping.Add(new GroupingLevelSnapshot
                {
                    SelectedParameter = level.SelectedParameter,
                    UseAllChars       = level.UseAllChars,
                    LeadingCharCount  = level.LeadingCharCount
                });
            }
            foreach (var level in SortLevels)
            {
                config.Sort.Add(new SortLevelSnapshot
                {
                    ColumnProperty = level.SelectedColumn?.PropertyName ?? "Name",
                    IsAscending    = level.Direction == ListSortDirection.Ascending,
                    IsEnabled      = level.IsEnabled
                });
            }
            FindViewDocSettings.Save(currentDocKey, config);
        }

        /// <summary>
        /// Restores the saved grouping and sort levels for the current document. Nothing changes
        /// when there is no key or no stored data. A saved parameter the level no longer offers
        /// becomes &lt;None&gt;, and grouping levels beyond the saved list are reset. A saved sort
        /// column that is not found keeps the level's current column, sort levels beyond the saved
        /// list are disabled, and a null Sort list leaves the sort levels untouched.
        /// </summary>
        private void LoadSettings()
        {
            if (string.IsNullOrEmpty(currentDocKey)) return;

            var config = FindViewDocSettings.Load(currentDocKey);
            if (config == null || !config.HasAny) return;

            // Grouping events are muted and saving is blocked for the whole restore. Sort-level
            // changes still call ApplyMultiSort through OnAnyLevelChanged, but their saves are
            // blocked, so the stored data is not rewritten while it is being read.
            suppressSave = true;
            isAutoPopulating = true;
            try
            {
                for (int i = 0; i < GroupingLevels.Count; i++)
                {
                    var level = GroupingLevels[i];
                    if (config.Grouping != null && i < config.Grouping.Count)
                    {
                        var snapshot = config.Grouping[i];
                        string param = snapshot.SelectedParameter ?? "<None>";
                        // A saved parameter must exist in this document's list. For example, a
                        // saved Zone key in a model whose views have no Zone parameter falls back
                        // to <None>.
                        if (param != "<None>" && !level.AvailableParameters.Contains(param))
                            param = "<None>";
                        level.SelectedParameter = param;
                        level.UseAllChars = snapshot.UseAllChars;
                        level.LeadingCharCount = snapshot.LeadingCharCount;
                    }
                    else
                    {
                        level.Reset(canSelect: (i == 0));
                    }
                }
                UpdateCanSelectChain();

                if (config.Sort != null)
                {
                    for (int i = 0; i < SortLevels.Count; i++)
                    {
                        var level = SortLevels[i];
                        if (i < config.Sort.Count)
                        {
                            var snapshot = config.Sort[i];
                            var column = SortColumnItem.All
                                .FirstOrDefault(c => c.PropertyName == snapshot.ColumnProperty)
                                ?? level.SelectedColumn;
                            if (column != null)
                                level.SelectedColumn = column;
                            level.Direction = snapshot.IsAscending
                                ? ListSortDirection.Ascending
                                : ListSortDirection.Descending;
                            level.IsEnabled = snapshot.IsEnabled;
                        }
                        else
                        {
                            level.IsEnabled = false;
                        }
                    }
                }
            }
            finally
            {
                isAutoPopulating = false;
                suppressSave = false;
            }
        }

        /// <summary>
        /// Keeps a view when the trimmed search text occurs anywhere in its name, ignoring case. An
        /// empty or whitespace-only search keeps everything. With the search " plan ", a view named
        /// Level 1 Floor Plan passes and Section A does not.
        /// </summary>
        private bool FilterViews(object obj)
        {
            var item = obj as ViewItem;
            if (item == null) return false;
            if (!string.IsNullOrWhiteSpace(searchText) &&
                item.Name.IndexOf(searchText.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            return true;
        }

        /// <summary>
        /// Applies the same name-only test as FilterViews to schedules.
        /// </summary>
        private bool FilterSchedules(object obj)
        {
            var item = obj as ViewItem;
            if (item == null) return false;
            if (!string.IsNullOrWhiteSpace(searchText) &&
                item.Name.IndexOf(searchText.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            return true;
        }

        /// <summary>
        /// Column-header sort for views. Editing sort level one fires its PropertyChanged, and
        /// OnAnyLevelChanged re-sorts and saves from there, so this method only has to raise
        /// SortDirection.
        /// </summary>
        public void ToggleSort(string propertyName)
        {
            RefreshSortIndicators(propertyName);
            OnPropertyChanged(nameof(SortDirection));
        }

        /// <summary>
        /// Sorts ViewsView through ViewItemComparer2, using the enabled sort levels that have a
        /// column, in Priority order. Rows still tied after all levels are ordered by name. The
        /// else branch applies when ViewsView is not a ListCollectionView and sorts by name only.
        /// </summary>
        public void ApplyMultiSort()
        {
            var lcv = ViewsView as ListCollectionView;
            if (lcv != null)
            {
                var activeLevels = SortLevels
                    .Where(x => x.IsEnabled && x.SelectedColumn != null)
                    .OrderBy(x => x.Priority)
                    .ToList();
                lcv.CustomSort = new ViewItemComparer2(activeLevels);
            }
            else
            {
                ViewsView.SortDescriptions.Clear();
                ViewsView.SortDescriptions.Add(
                    new SortDescription("Name", ListSortDirection.Ascending));
            }
            UpdateStatus();
        }

        /// <summary>
        /// Makes sort level one the only active level. Clicking the column that level one already
        /// sorts by flips its direction; any other known column becomes level one, ascending. For
        /// example, Name ascending clicked on Name becomes Name descending, while a click on Scale
        /// gives Scale ascending. An unknown property name changes nothing.
        /// </summary>
        private void RefreshSortIndicators(string activeProp)
        {
            var column = SortColumnItem.All
                .FirstOrDefault(c => c.PropertyName == activeProp);
            if (column == null) return;

            var first = SortLevels[0];
            if (first.IsEnabled && first.SelectedColumn?.PropertyName == activeProp)
            {
                first.Direction = (first.Direction == ListSortDirection.Ascending)
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
            }
            else
            {
                first.SelectedColumn = column;
                first.Direction   = ListSortDirection.Ascending;
                first.IsEnabled   = true;
            }

            // Disabling the other levels turns a multi-level sort into a single-column sort after
            // a header click.
            for (int i = 1; i < SortLevels.Count; i++)
                SortLevels[i].IsEnabled = false;
        }

        /// <summary>
        /// A click on the same column flips the direction and a new column starts ascending.
        /// Because the field starts as Name, the first click on Name sorts descending.
        /// </summary>
        public void ToggleScheduleSort(string propertyName)
        {
            if (scheduleSortPropName == propertyName)
                scheduleSortDir = (scheduleSortDir == ListSortDirection.Ascending)
                    ? ListSortDirection.Descending : ListSortDirection.Ascending;
            else
            {
                scheduleSortPropName = propertyName;
                scheduleSortDir = ListSortDirection.Ascending;
            }

            SchedulesView.SortDescriptions.Clear();
            SchedulesView.SortDescriptions.Add(new SortDescription(scheduleSortPropName, scheduleSortDir));
            OnPropertyChanged(nameof(ScheduleSortDirection));
            UpdateStatus();
        }

        /// <summary>
        /// Applies the same toggle rule to the sheet list. The initial column is SheetNumber, so
        /// the first click on it sorts descending.
        /// </summary>
        public void ToggleSheetSort(string propertyName)
        {
            if (sheetSortPropName == propertyName)
                sheetSortDir = (sheetSortDir == ListSortDirection.Ascending)
                    ? ListSortDirection.Descending : ListSortDirection.Ascending;
            else
            {
                sheetSortPropName = propertyName;
                sheetSortDir = ListSortDirection.Ascending;
            }
            SheetsView.SortDescriptions.Clear();
            SheetsView.SortDescriptions.Add(new SortDescription(sheetSortPropName, sheetSortDir));
            OnPropertyChanged(nameof(SheetSortDirection));
        }

        /// <summary>
        /// Category and kind always sort first and ascending, so each family group stays together.
        /// Only Name and FamilyName are used for the third key. Any other column still updates the
        /// stored column and the direction reported by FamilySortDirection, but the rows sort by
        /// Name ascending.
        /// </summary>
        public void ToggleFamilySort(string propertyName)
        {
            if (_familySortPropName == propertyName)
                _familySortDir = (_familySortDir == ListSortDirection.Ascending)
                    ? ListSortDirection.Descending : ListSortDirection.Ascending;
            else
            {
                _familySortPropName = propertyName;
                _familySortDir = ListSortDirection.Ascending;
            }
            FamiliesView.SortDescriptions.Clear();

            FamiliesView.SortDescriptions.Add(
                new SortDescription("FamilyCategory", ListSortDirection.Ascending));
            FamiliesView.SortDescriptions.Add(
                new SortDescription("FamilyKind", ListSortDirection.Ascending));

            if (_familySortPropName == "Name" || _familySortPropName == "FamilyName")
                FamiliesView.SortDescriptions.Add(
                    new SortDescription(_familySortPropName, _familySortDir));
            else
                FamiliesView.SortDescriptions.Add(
                    new SortDescription("Name", ListSortDirection.Ascending));

            OnPropertyChanged(nameof(FamilySortDirection));
        }

        /// <summary>
        /// Applies the same toggle rule as the other tabs to the link list.
        /// </summary>
        public void ToggleLinkSort(string propertyName)
        {
            if (_linkSortPropName == propertyName)
                _linkSortDir = (_linkSortDir == ListSortDirection.Ascending)
                    ? ListSortDirection.Descending
                    : ListSortDirection.Ascending;
            else
            {
                _linkSortPropName = propertyName;
                _linkSortDir = ListSortDirection.Ascending;
            }
            LinksView.SortDescriptions.Clear();
            LinksView.SortDescriptions.Add(new SortDescription(_linkSortPropName, _linkSortDir));
            OnPropertyChanged(nameof(LinkSortDirection));
        }

        /// <summary>
        /// Rebuilds the status line when the active tab changes.
        /// </summary>
        public void NotifyTabChanged()
        {
            UpdateStatus();
        }

        /// <summary>
        /// Builds the status line: shown and total counts for views, schedules and sheets, totals
        /// only for families and links, and the grouping chain. Filtered counts come from
        /// enumerating each view, so they reflect the current search.
        /// </summary>
        private void UpdateStatus()
        {
            int fv = ViewsView?.Cast<object>().Count()     ?? 0;
            int tv = _allViews.Count;
            int fs = SchedulesView?.Cast<object>().Count()  ?? 0;
            int ts = _allSchedules.Count;
            int fsh = SheetsView?.Cast<object>().Count()    ?? 0;
            int tsh = _allSheets.Count;
            int tf  = _allFamilies.Count;
            int tl  = _allLinks.Count;
            // The enabled levels' parameters are joined with slashes, and Category is appended
            // because ApplyGrouping always groups by it last. For example, Phase and Level give
            // Grouping: Phase/Level/Category.
            var activeParams = GroupingLevels
                .Where(x => x.IsEnabled)
                .Select(x => x.SelectedParameter)
                .ToList();
            activeParams.Add(P_CATEGORY);
            string groupInfo = "  |  Grouping: " + string.Join("/", activeParams);
            StatusText = $"Views: {fv}/{tv}  Tables: {fs}/{ts}  Sheets: {fsh}/{tsh}  Types: {tf}  Links: {tl}" + groupInfo;
        }

        /// <summary>
        /// Reads a built-in string parameter. A null element, a missing parameter, a null value or
        /// an exception all give an empty string, so the sheet fields filled from it are never
        /// null.
        /// </summary>
        private static string ReadStr(
            Autodesk.Revit.DB.Element el, Autodesk.Revit.DB.BuiltInParameter bip)
        {
            try { return el?.get_Parameter(bip)?.AsString() ?? string.Empty; }
            catch { return string.Empty; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Any sort-level change except one to Description re-sorts ViewsView and saves; the save
        /// is skipped while suppressSave is set.
        /// </summary>
        private void OnAnyLevelChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SortLevel.Description))
            {
                ApplyMultiSort();
                SaveSettings();
            }
        }

        /// <summary>
        /// Searches the name and sheet number joined by a space, ignoring case. A sheet named Plan
        /// with number A101 is searched as Plan A101, so both "a10" and "n A1" match it.
        /// </summary>
        private bool FilterSheets(object obj)
        {
            var item = obj as SheetItem;
            if (item == null) return false;
            if (string.IsNullOrWhiteSpace(searchText)) return true;
            return (item.Name + " " + item.SheetNumber).IndexOf(searchText.Trim(),
                        StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches the search against type name, family name and category together, so a category
        /// name lists all of its types.
        /// </summary>
        private bool FilterFamilies(object obj)
        {
            var item = obj as FamilySymbolItem;
            if (item == null) return false;
            if (string.IsNullOrWhiteSpace(searchText)) return true;
            return (item.Name + " " + item.FamilyName + " " + item.FamilyCategory)
                        .IndexOf(searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches on link name or status text, so searching for "not found" lists the links whose
        /// file status is NotFound.
        /// </summary>
        private bool FilterLinks(object obj)
        {
            var item = obj as RevitLinkItem;
            if (item == null) return false;
            if (string.IsNullOrWhiteSpace(searchText)) return true;
            return (item.Name + " " + item.Status)
                        .IndexOf(searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Compares two ViewItem rows level by level for ListCollectionView.CustomSort. Values that
        /// are not ViewItem sort first. Each level compares the column text with
        /// NaturalSort.Compare and negates the result for descending; the first non-zero result
        /// decides. When every level ties, or the level list is null as it is for schedules, names
        /// are compared in ascending order.
        /// </summary>
        private sealed class ViewItemComparer2 : IComparer
        {
            private readonly IList<SortLevel> levels;

            public ViewItemComparer2(IList<SortLevel> levels)
            {
                this.levels = levels;
            }

            public int Compare(object x, object y)
            {
                var left  = x as ViewItem;
                var right = y as ViewItem;
                if (left == null && right == null) return 0;
                if (left == null) return -1;
                if (right == null) return 1;

                if (levels != null)
                {
                    foreach (var level in levels)
                    {
                        string leftValue  = GetColumnValue(left, level.SelectedColumn?.PropertyName);
                        string rightValue = GetColumnValue(right, level.SelectedColumn?.PropertyName);
                        int result = NaturalSort.Compare(leftValue, rightValue);
                        if (level.Direction == ListSortDirection.Descending)
                            result = -result;
                        if (result != 0)
                            return result;
                    }
                }

                return NaturalSort.Compare(left.Name ?? string.Empty, right.Name ?? string.Empty);
            }

            /// <summary>
            /// Known ViewItem property names read the matching field. Any other name is looked up
            /// in Parameters, so a sort column can also be a Revit parameter or a browser level
            /// key. A missing value sorts as an empty string.
            /// </summary>
            private static string GetColumnValue(ViewItem item, string propertyName)
            {
                if (string.IsNullOrEmpty(propertyName)) return string.Empty;

                switch (propertyName)
                {
                    case nameof(ViewItem.Name):         return item.Name ?? string.Empty;
                    case nameof(ViewItem.Level):        return item.Level ?? string.Empty;
                    case nameof(ViewItem.Category):     return item.Category ?? string.Empty;
                    case nameof(ViewItem.ViewTypeName): return item.ViewTypeName ?? string.Empty;
                    case nameof(ViewItem.Scale):        return item.Scale ?? string.Empty;
                    case nameof(ViewItem.Phase):        return item.Phase ?? string.Empty;
                    case nameof(ViewItem.Discipline):   return item.Discipline ?? string.Empty;
                    case nameof(ViewItem.SheetNumber):  return item.SheetNumber ?? string.Empty;
                    case nameof(ViewItem.SheetName):    return item.SheetName ?? string.Empty;
                    case nameof(ViewItem.ViewTemplate): return item.ViewTemplate ?? string.Empty;
                }

                item.Parameters.TryGetValue(propertyName, out var value);
                return value ?? string.Empty;
            }
        }

        internal sealed partial class GroupNameComparer : IComparer
        {
        }
    }
}
