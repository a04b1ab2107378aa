/*
 * Builds the element schedule, the material (MTO) grid and their Excel export tables inside the
 * Schedule Plus window. BuildSchedule first resets the per-build caches and sets the column layout
 * through CreateResultTable. It then either reuses a preloaded table with the same signature or
 * collects elements from the host and, optionally, from linked documents. Each element becomes a
 * row through AddElementRow. ExportTable later copies the visible grid into a separate table, adds
 * identity and document columns and cleans placeholder values. OnMtoRunClicked drives the
 * secondary grid, which BindGrid sets up with its own fixed helper columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// Fills scheduleTable for the given categories and parameters, binds it to MainGrid and
        /// writes a status line with host and linked row counts. Any exception is shown through
        /// ShowError, and the cursor override is always cleared in finally.
        /// </summary>
        private void BuildSchedule(List<string> categories, List<string> parameters)
        {
            // Clears issueElements and re-enables the controls before any work, so an early return
            // because no document is open still leaves the window usable.
            issueElements = null;
            SetControlsEnabled(true);
            try
            {
                var doc = uiApplication.ActiveUIDocument?.Document;
                if (doc == null) return;

                SetMessage(Lang.T(Strings.BiT(), Strings.Bit()));
                Mouse.OverrideCursor = Cursors.Wait;

                // CreateResultTable runs even when a preload is used later. It resets the
                // per-build caches and gives the column layout that ColumnNamesMatch compares the
                // preloaded table against.
                scheduleTable = CreateResultTable(parameters);
                int hostRowCount = 0;
                int linkedRowCount = 0;

                // In view scope, the saved view limits host collection to elements visible in that
                // view and is also used to clip linked elements by a bounding outline. A null view
                // means the whole document is scanned.
                View activeView = this.ScopeIsView ? this.ResolveSavedView(doc) : null;

                ResolveActiveDesignOption(doc);

                RebuildPhaseGate(doc);

                filterSuspended = false;
                // Stores a closure that repeats this exact build, so other code can rerun it later
                // with the same categories and parameters.
                pendingAction = () => BuildSchedule(categories, parameters);
                scheduleNames = new List<string>();

                List<string> unknownCategories = new List<string>();
                // The signature is the key shared by TakePreloaded here and PreloadSchedule below,
                // so a later build with the same inputs can reuse this result.
                string signature = BuildSignature(categories, parameters, false);
                PreloadEntry preloaded = TakePreloaded(signature);
                bool fromPreload = false;

                // A preloaded table is used only when its columns match the freshly built layout.
                // It is copied so that edits to scheduleTable never alter the cached entry.
                if (preloaded != null && ColumnNamesMatch(preloaded.Table, scheduleTable))
                {
                    scheduleTable = preloaded.Table.Copy();
                    hostRowCount = preloaded.HostRows;
                    linkedRowCount = preloaded.LinkedRows;
                    fromPreload = true;
                }

                if (!fromPreload)
                {
                    foreach (string categoryName in categories)
                    {
                        // Category names that do not resolve to a built-in category are skipped
                        // and collected in unknownCategories, which the status line reports.
                        var category = FindBuiltInCategory(doc, categoryName);
                        if (category.HasValue)
                        {
                            IEnumerable<Element> elements;
                            if (activeView != null)
                            {
                                elements = new FilteredElementCollector(doc, activeView.Id).OfCategory(category.Value).WhereElementIsNotElementType().ToElements();
                            }
                            else
                            {
                                elements = new FilteredElementCollector(doc).OfCategory(category.Value).WhereElementIsNotElementType().ToElements();
                            }
                            foreach (Element element in elements)
                            {
                                if (this.IsElementInActiveOption(doc, element) && this.PassesPhaseGate(element))
                                {
                                    // Host elements must pass both the design-option check and the
                                    // phase gate. They are tagged with link instance -1 and
                                    // isLinked false, and AddElementRow may still reject them on
                                    // composite mode.
                                    if (this.AddElementRow(element, categoryName, -1L, false, parameters)) hostRowCount++;
                                }
                            }

                            if (this.IncludeLinks)
                            {
                                // Links are collected again for every category, so a model with
                                // two categories and three links runs this inner block six times.
                                var links = LinkTree.Collect(doc, activeView);
                                foreach (var link in links)
                                {
                                    Document linkDoc = link.Document;
                                    if (linkDoc != null)
                                    {
                                        // Each link document gets its own remapped phase gate and
                                        // has its closed worksets recorded under the link name
                                        // before its elements are read.
                                        PhaseGate phaseGate = this.GetRemappedGate(linkDoc);
                                        this.RecordClosedWorksets(linkDoc, link.Name);
                                        long hostInstanceId = ToLong(link.HostInstanceId);
                                        string linkName = link.Name;
                                        // The view outline is computed through the link transform
                                        // so it can be tested against elements in the link's own
                                        // coordinates. Without a view there is no spatial filter.
                                        Outline outline = activeView != null ? ComputeViewOutline(activeView, link.Transform) : null;

                                        FilteredElementCollector linkCollector =
                                             new FilteredElementCollector(linkDoc).OfCategory(category.Value).WhereElementIsNotElementType();
                                        if (outline != null)
                                        {
                                            linkCollector = linkCollector.WherePasses(new BoundingBoxIntersectsFilter(outline));
                                        }

                                        foreach (Element linkedElement in this.FilterByPhase(phaseGate, linkCollector.ToElements(), linkName))
                                        {
                                            // Linked rows carry the Strings.Big() prefix on the
                                            // category label, which StripPrefix removes, and the
                                            // link instance id from the host.
                                            if (this.AddElementRow(linkedElement, Strings.Big() + categoryName, hostInstanceId, true, parameters, linkName))
                                            {
                                                linkedRowCount++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            unknownCategories.Add(categoryName);
                        }
                    }
                }
                if (!fromPreload)
                {
                    // Only freshly collected tables are stored, together with their counts, so a
                    // reused preload is never cached again.
                    this.PreloadSchedule(signature, scheduleTable, hostRowCount, linkedRowCount, 0);
                }
                // The snapshot copy is taken after loading, so later edits in scheduleTable can be
                // compared against it. IsDirty is then reset.
                snapshotTable = scheduleTable.Copy();
                selectedIds.Clear();
                this.IsDirty = false;
                MainGrid.ItemsSource = scheduleTable.DefaultView;
                tabControl.SelectedIndex = 0;
                RefreshSchedule(scheduleTable);

                UpdateUnsavedMarker();
                this.ShowFilteredCount(hostRowCount + linkedRowCount);
                SetModeBadge(this.ScopeIsView);
                UpdatePhaseBadge();
                ResetHeaderHeights();
                UpdateSummaries();

                // The notice banner appears only when at least one linked row was added.
                if (linkedRowCount > 0)
                {
                    NoticeBorder.Visibility = Visibility.Visible;
                    NoticeText.Text = Lang.T(
                        Strings.BiH() + linkedRowCount.ToString(Strings.zJ()) + Strings.Tb(),
                        Strings.Bih() + linkedRowCount.ToString(Strings.zJ()));
                }
                else
                {
                    NoticeBorder.Visibility = Visibility.Collapsed;
                }

                string status = Lang.T(Strings.BiU(), Strings.Biu())
                    + hostRowCount.ToString(Strings.zJ())
                    + Lang.T(Strings.Tb(), Strings.Bij())
                    + (linkedRowCount > 0
                        ? Lang.T(Strings.BIk(), Strings.BIL()) + linkedRowCount.ToString(Strings.zJ()) + Lang.T(Strings.Tb(), string.Empty)
                        : string.Empty);
                status += BuildStatusSummary();

                if (fromPreload)
                {
                    status += Lang.T(Strings.BiV(), Strings.Biv());
                }

                // When nothing was found, the status line adds a description of the view scope to
                // explain the empty result.
                if (hostRowCount + linkedRowCount == 0)
                {
                    status += this.DescribeViewScope(doc, activeView);
                }
                // Up to three unknown category names are listed. For example, five unknowns give
                // the count 5, the first three names, and the Strings.le() suffix because the
                // count is above 3.
                if (unknownCategories.Count > 0)
                {
                    status += Lang.T(
                        Strings.BiW() + unknownCategories.Count + Strings.Biw() + string.Join(Strings.Bz(), unknownCategories.Take(3)) + ((unknownCategories.Count > 3) ? Strings.le() : string.Empty),
                        Strings.agY() + unknownCategories.Count + Strings.BiX() + string.Join(Strings.Bz(), unknownCategories.Take(3)) + ((unknownCategories.Count > 3) ? Strings.le() : string.Empty));
                }
                SetMessage(status);
            }
            catch (Exception ex)
            {
                ShowError(Lang.T(Strings.Bix(), Strings.BiY()), ex);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// With secondary true, rebuilds mtoTable from the fixed helper columns plus every selected
        /// MTO parameter, and parameterNames is ignored. Otherwise it creates an empty result table
        /// for parameterNames, where null means no parameter columns. Either table is bound to its
        /// grid and refreshed.
        /// </summary>
        private void BindGrid(bool secondary, List<string> parameterNames)
        {
            try
            {
                if (secondary)
                {
                    List<string> selectedNames = mtoParameterItems.Where((ParameterItem p) => p.IsSelected).Select((ParameterItem p) => p.Name).ToList();

                    mtoTable = new DataTable();

                    mtoTable.Columns.Add(Strings.awW(), typeof(long));
                    mtoTable.Columns.Add(Strings.axP(), typeof(long));
                    mtoTable.Columns.Add(Strings.awX(), typeof(long));

                    mtoTable.Columns.Add(Strings.aww(), typeof(bool));
                    mtoTable.Columns.Add(Strings.aXD(), typeof(string));
                    mtoTable.Columns.Add(Strings.aXC(), typeof(string));
                    mtoTable.Columns.Add(Strings.Biy(), typeof(string));
                    mtoTable.Columns.Add(Strings.axp(), typeof(string));
                    mtoTable.Columns.Add(Strings.axQ(), typeof(string));
                    mtoTable.Columns.Add(Strings.axq(), typeof(string));
                    mtoTable.Columns.Add(Strings.axR(), typeof(string));
                    mtoTable.Columns.Add(Strings.BiZ(), typeof(long));
                    mtoTable.Columns.Add(Strings.Biz(), typeof(bool));

                    // Parameter names that collide with a helper column or repeat are skipped, so
                    // each column name appears once.
                    foreach (string name in selectedNames)
                    {
                        if (!mtoTable.Columns.Contains(name))
                        {
                            mtoTable.Columns.Add(name, typeof(string));
                        }
                    }
                    SecondaryGrid.ItemsSource = mtoTable.DefaultView;
                }
                else
                {
                    scheduleTable = CreateResultTable(parameterNames ?? new List<string>());
                    MainGrid.ItemsSource = scheduleTable.DefaultView;
                }
                RefreshSchedule(secondary ? mtoTable : scheduleTable);
                SetMessage(Lang.T(Strings.BJA(), Strings.BJa()));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the Strings.Big() prefix that linked category labels receive in BuildSchedule
        /// and trims what follows. A null value gives an empty string, and a value without the
        /// prefix is returned unchanged.
        /// </summary>
        private static string StripPrefix(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? string.Empty;
            }
            if (!value.StartsWith(Strings.Big(), StringComparison.Ordinal))
            {
                return value;
            }
            return value.Substring(Strings.Big().Length).Trim();
        }

        /// <summary>
        /// Builds the table written to Excel from whichever tab is selected. It returns null when
        /// that source is missing or has no rows. Columns come from the grid's bound table, and the
        /// grid's DataView supplies the row filter and sort.
        /// </summary>
        private DataTable ExportTable(ExcelExportOptions options)
        {
            if (options == null)
            {
                options = new ExcelExportOptions();
            }

            bool isScheduleTab = this.tabControl.SelectedIndex == 0;
            DataTable sourceTable = isScheduleTab ? this.scheduleTable : this.mtoTable;
            if (sourceTable == null || sourceTable.Rows.Count == 0)
            {
                return null;
            }

            DataGrid grid = isScheduleTab ? this.MainGrid : this.SecondaryGrid;
            DataView gridView = (grid?.ItemsSource) as DataView;
            DataTable table = gridView?.Table ?? sourceTable;
            DataView view = gridView ?? table.DefaultView;
            // When options.HasHeader is false, a fresh view keeps the grid's sort but drops its
            // row filter, so filtered-out rows are exported as well.
            if (!options.HasHeader)
            {
                view = new DataView(table)
                {
                    RowFilter = string.Empty,
                    Sort = view.Sort
                };
            }

            // Every non-empty column name of the bound table, in table order, forms the base
            // export column list.
            List<string> columnNames = (from DataColumn c in table.Columns
                               select c.ColumnName into name
                               where name != string.Empty
                               select name).ToList();
            bool addedIdColumn = false;
            // The element id column is inserted at position 0 and later renamed to the
            // Strings.aNr() name, but only when that name was not already chosen as a parameter.
            if (!columnNames.Contains(Strings.aNr())
                && table.Columns.Contains(Strings.awW()))
            {
                columnNames.Insert(0, Strings.awW());
                addedIdColumn = true;
            }

            bool addedParentIdColumn = false;
            // The link instance id column is added only when HasCheckedRows reports true for the
            // table and its export name is not already present. It goes right after the id column
            // if that was added.
            if (table.Columns.Contains(Strings.awX())
                && HasCheckedRows(table)
                && !columnNames.Contains(Strings.Bhq()))
            {
                columnNames.Insert(addedIdColumn ? 1 : 0, Strings.awX());
                addedParentIdColumn = true;
            }

            bool addedDocumentColumn = false;
            if (table.Columns.Contains(Strings.aXD())
                && !columnNames.Contains(Strings.BhQ()))
            {
                // Example: with both id and link id added, the link id sits at index 1, so the
                // document column goes to index 2. With only the id added it goes to 1, and with
                // neither it goes to 0.
                int index = addedParentIdColumn
                    ? columnNames.IndexOf(Strings.awX()) + 1
                    : (addedIdColumn ? 1 : 0);
                columnNames.Insert(index, Strings.aXD());
                addedDocumentColumn = true;
            }

            DataTable exported = view.ToTable(false, ResolveColumns(table, columnNames).ToArray());
            if (addedIdColumn)
            {
                exported.Columns[Strings.awW()].ColumnName = Strings.aNr();
            }

            if (addedParentIdColumn)
            {
                exported.Columns[Strings.awX()].ColumnName = Strings.Bhq();
            }

            if (addedDocumentColumn)
            {
                exported.Columns[Strings.aXD()].ColumnName = Strings.BhQ();
                // Host rows have an empty link name in this column, so FillDocumentColumn fills
                // those blanks with the active document's title.
                this.FillDocumentColumn(exported);
            }

            foreach (DataRow row in exported.Rows)
            {
                foreach (DataColumn column in exported.Columns)
                {
                    // Cells holding the Strings.SH() value, which AddElementRow writes for missing
                    // parameters, are exported as empty strings.
                    if (row[column]?.ToString() == Strings.SH())
                    {
                        row[column] = string.Empty;
                    }
                }
            }

            if (options.hasFooter)
            {
                this.NormalizeNumericColumns(exported);
                this.FormatNumericStrings(exported);
            }

            this.RemoveHelperColumns(exported);
            return exported;
        }

        /// <summary>
        /// Does nothing for an empty path. Otherwise it appends a singular or plural prompt chosen
        /// by count, where 0 or 1 counts as singular, and opens the path only if the user answers
        /// Yes.
        /// </summary>
        private void ConfirmAndOpen(string message, string path, int count)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            string openPrompt = count <= 1 ? Lang.T(Strings.aai(), Strings.aaJ()) : Lang.T(Strings.BJB(), Strings.BJb());
            if (Msg.Show(this, message + openPrompt,
                Lang.T(Strings.BJC(), Strings.adQ()),
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                SchedulePlusWindow.OpenPath(path);
            }
        }

        /// <summary>
        /// Opens the path with the shell's default handler. If that throws, it falls back to
        /// OpenFolder.
        /// </summary>
        private static void OpenPath(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                SchedulePlusWindow.OpenFolder(path);
            }
        }

        /// <summary>
        /// Starts Strings.aaj() with the path wrapped between Strings.aaK() and Strings.aF(). If
        /// that fails it tries to open the containing directory, and any further failure is
        /// ignored.
        /// </summary>
        private static void OpenFolder(string path)
        {
            try
            {
                Process.Start(Strings.aaj(), Strings.aaK() + path + Strings.aF());
            }
            catch
            {
                try
                {
                    Process.Start(Path.GetDirectoryName(path) ?? string.Empty);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Fills only blank cells of the renamed document column, so rows that already name a link
        /// keep their value. Nothing changes when the title cannot be read.
        /// </summary>
        private void FillDocumentColumn(DataTable table)
        {
            if (table == null || !table.Columns.Contains(Strings.BhQ()))
            {
                return;
            }
            string documentTitle = StripRevitExtension(GetDocumentTitle());
            if (string.IsNullOrEmpty(documentTitle))
            {
                return;
            }
            foreach (DataRow dataRow in table.Rows)
            {
                if (string.IsNullOrWhiteSpace(dataRow[Strings.BhQ()]?.ToString()))
                {
                    dataRow[Strings.BhQ()] = documentTitle;
                }
            }
        }

        /// <summary>
        /// Trims the name and removes its last four characters when it ends with Strings.agL(),
        /// compared case-insensitively, then trims again. Null or blank input gives an empty
        /// string.
        /// </summary>
        private static string StripRevitExtension(string name)
        {
            name = (name ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                return string.Empty;
            }
            if (name.EndsWith(Strings.agL(), StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }
            return name.Trim();
        }

        /// <summary>
        /// Returns the file name including its extension from the document path, or the Title when
        /// the document was never saved. It returns an empty string when there is no active
        /// document or the lookup throws.
        /// </summary>
        private string GetDocumentTitle()
        {
            try
            {
                Document document = this.uiApplication?.ActiveUIDocument?.Document;
                if (document == null)
                {
                    return string.Empty;
                }

                string pathName = document.PathName;
                return !string.IsNullOrEmpty(pathName)
                    ? Path.GetFileName(pathName)
                    : (document.Title ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Besides building the table, this resets every per-build cache: element names, column
        /// edit kinds, read-only fallback columns and format settings. Row building in
        /// AddElementRow must therefore follow this call.
        /// </summary>
        private DataTable CreateResultTable(List<string> parameterNames)
        {
            elementNameCache.Clear();
            this.columnKinds.Clear();
            this.knownColumns.Clear();
            this.formatOptionsByName = new Dictionary<string, FormatOptions>(StringComparer.OrdinalIgnoreCase);
            this.fieldFormats = this.BuildSelectedFormats();
            this.cachedFormats.Clear();
            this.hostParamNames = GetLevelNames(this.uiApplication?.ActiveUIDocument?.Document);

            DataTable dataTable = new DataTable();
            // These fixed helper columns hold the element id, link instance id, linked flag, link
            // name, link path, category label, insertion index and a flag set true for each row.
            dataTable.Columns.Add(Strings.awW(), typeof(long));
            dataTable.Columns.Add(Strings.awX(), typeof(long));
            dataTable.Columns.Add(Strings.aww(), typeof(bool));
            dataTable.Columns.Add(Strings.aXD(), typeof(string));
            dataTable.Columns.Add(Strings.aXC(), typeof(string));
            dataTable.Columns.Add(Strings.Biy(), typeof(string));
            dataTable.Columns.Add(Strings.BiZ(), typeof(long));
            dataTable.Columns.Add(Strings.Biz(), typeof(bool));
            // The optional id and document columns are added before the other parameters whenever
            // they are requested. This keeps them first among the user columns whatever their
            // order in parameterNames.
            if (parameterNames.Contains(Strings.aNr()))
            {
                dataTable.Columns.Add(Strings.aNr(), typeof(string));
            }
            if (parameterNames.Contains(Strings.BhQ()))
            {
                dataTable.Columns.Add(Strings.BhQ(), typeof(string));
            }

            foreach (string name in parameterNames)
            {
                if (name == Strings.aNr() || name == Strings.BhQ())
                {
                    continue;
                }

                // Duplicate parameter names add only one column.
                if (!dataTable.Columns.Contains(name))
                {
                    dataTable.Columns.Add(name, typeof(string));
                }
            }

            dataTable.DefaultView.Sort = Strings.BJc();
            return dataTable;
        }

        /// <summary>
        /// Returns null rather than an empty string for an unsaved document, a null element or an
        /// exception, so callers can use the ?? operator.
        /// </summary>
        private static string GetDocumentPath(Element element)
        {
            try
            {
                string pathName = element?.Document?.PathName;
                return string.IsNullOrWhiteSpace(pathName) ? null : pathName;
            }
            catch
            {
                return null;
            }
        }

        private Composites.Mode CompositeMode
        {
            get
            {
                // Maps the combo box index to a mode: 2 selects ChildrenOnly and 1 selects
                // ShellOnly. Index 0, no selection (-1) or a missing box all give Both.
                switch (this.CompositeModeBox != null ? this.CompositeModeBox.SelectedIndex : 0)
                {
                    case 2:
                        return Composites.Mode.ChildrenOnly;
                    case 1:
                        return Composites.Mode.ShellOnly;
                    default:
                        return Composites.Mode.Both;
                }
            }
        }

        /// <summary>
        /// Adds one row to scheduleTable and returns true, or returns false without adding anything
        /// when the element fails the composite-mode check. Callers count only the true results.
        /// </summary>
        private bool AddElementRow(Element element, string categoryLabel, long linkInstanceId, bool isLinked, List<string> parameterNames, string linkName = "")
        {
            if (!Composites.Passes(element, this.CompositeMode))
            {
                return false;
            }
            List<KeyValuePair<string, double>> displayValues = null;
            DataRow dataRow = scheduleTable.NewRow();
            dataRow[Strings.awW()] = ToLong(element.Id);
            dataRow[Strings.awX()] = linkInstanceId;
            dataRow[Strings.aww()] = isLinked;
            dataRow[Strings.aXD()] = linkName;
            // The document path is stored only for linked rows. Host rows get an empty string.
            dataRow[Strings.aXC()] = isLinked ? (GetDocumentPath(element) ?? string.Empty) : string.Empty;
            dataRow[Strings.Biy()] = categoryLabel;

            if (scheduleTable.Columns.Contains(Strings.aNr()))
            {
                dataRow[Strings.aNr()] = ToLong(element.Id).ToString();
            }
            if (scheduleTable.Columns.Contains(Strings.BhQ()))
            {
                // The document column holds the link name for linked rows, or a localized fallback
                // when the name is empty. Host rows get the active document's file name.
                dataRow[Strings.BhQ()] = isLinked
                    ? (string.IsNullOrEmpty(linkName) ? Lang.T(Strings.BJD(), Strings.BJd()) : linkName)
                    : this.GetDocumentTitle();
            }

            foreach (string column in parameterNames)
            {
                if (column == Strings.aNr()
                    || column == Strings.BhQ())
                {
                    continue;
                }

                if (column == Strings.acq())
                {
                    dataRow[column] = element.Category?.Name ?? string.Empty;
                }
                else if (column == Strings.BhR())
                {
                    dataRow[column] = isLinked ? (linkName ?? string.Empty) : string.Empty;
                }
                else if (column == Strings.Bhr())
                {
                    dataRow[column] = isLinked ? this.GetElementName(linkInstanceId) : string.Empty;
                }
                else
                {
                    // A user-parameter key that is not found stays null. Other key kinds fall back
                    // to a schedulable-field lookup by bare name, and read-only results from that
                    // fallback are recorded in knownColumns.
                    Parameter parameter = ParamKey.Find(element, column);
                    if (parameter == null && ParamKey.KindOfKey(column) != ParamKind.User)
                    {
                        parameter = SchedulableFieldService.GetParameter(element, ParamKey.Bare(column));
                        if (parameter != null && parameter.IsReadOnly)
                        {
                            knownColumns.Add(column);
                        }
                    }

                    if (parameter != null && parameter.StorageType == StorageType.ElementId)
                    {
                        // Primary always overwrites the column's kind, while Secondary is only set
                        // when no kind exists yet. Once any row classifies a column as Primary, it
                        // stays Primary for the rest of the build.
                        if (ClassifyParameter(parameter, element.Document) == ColumnEditMode.Primary)
                        {
                            columnKinds[column] = ColumnEditMode.Primary;
                        }
                        else if (!columnKinds.ContainsKey(column))
                        {
                            columnKinds[column] = ColumnEditMode.Secondary;
                        }
                    }
                    FormatOptions formatOptions = (parameter != null) ? this.GetFormatOptions(parameter, column) : null;
                    // A missing parameter writes the Strings.SH() placeholder. ExportTable later
                    // turns that placeholder into an empty cell.
                    dataRow[column] = ((parameter != null) ? FormatParameterValue(parameter, element.Document, formatOptions) : Strings.SH());

                    // For linked rows in plan-parameter columns, the placeholder is forced when
                    // the link's document is not a copy target. If it is a target, a missing
                    // parameter becomes an empty string, so the two cases stay distinguishable.
                    if (isLinked && this.IsPlanParameter(column))
                    {
                        if (!copyLinkResult.IsTarget(GetDocumentPath(element)))
                        {
                            dataRow[column] = Strings.SH();
                        }
                        else if (parameter == null)
                        {
                            dataRow[column] = string.Empty;
                        }
                    }

                    // Double values that convert to display units are collected and written
                    // through SetRowValue only after the row has been added to the table.
                    if (parameter != null && parameter.StorageType == StorageType.Double
                        && SchedUnits.TryToDisplayUnits(parameter, formatOptions, parameter.AsDouble(), out var displayValue, HostDocument))
                    {
                        if (displayValues == null)
                        {
                            displayValues = new List<KeyValuePair<string, double>>();
                        }
                        displayValues.Add(new KeyValuePair<string, double>(column, displayValue));
                    }
                }
            }
            // The insertion index equals the row count before Add, so the first row gets 0, the
            // second 1, and so on. This preserves collection order.
            dataRow[Strings.BiZ()] = (long)scheduleTable.Rows.Count;
            dataRow[Strings.Biz()] = true;
            scheduleTable.Rows.Add(dataRow);
            if (displayValues != null)
            {
                foreach (KeyValuePair<string, double> item in displayValues)
                {
                    SetRowValue(scheduleTable, dataRow, item.Key, item.Value);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the name of the element with this id in the active document, which for linked
        /// rows is the link instance. Ids of 0 or less give an empty string and are not cached.
        /// Failed lookups are cached as empty until CreateResultTable clears the cache.
        /// </summary>
        private string GetElementName(long id)
        {
            if (id <= 0L)
            {
                return string.Empty;
            }

            if (elementNameCache.TryGetValue(id, out var cachedName))
            {
                return cachedName;
            }

            string name = string.Empty;
            try
            {
                Document document = this.uiApplication.ActiveUIDocument?.Document;
                Element element = document?.GetElement(QUANOVIO.IssueRecord.Utils.ElementIdHelper.Create(id));
                name = element?.Name ?? string.Empty;
            }
            catch
            {
            }

            elementNameCache[id] = name;
            return name;
        }

        /// <summary>
        /// Runs the material take-off for the selected MTO categories and stops with a notice when
        /// none are selected. When the window is ready and idle, it first reloads from the screen.
        /// If the copy-on-run box is checked, it only rebinds an empty MTO grid and returns.
        /// Otherwise, if data already exists, it asks for confirmation before BuildMaterialTable,
        /// and declining stops the run with a status message.
        /// </summary>
        private void OnMtoRunClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                SetMessage(Lang.T(Strings.BJE(), Strings.BJe()));

                List<string> categories = mtoCategoryItems.Where(delegate (CategoryItem c)
                {
                    return c.IsSelected;
                }).Select(delegate (CategoryItem c)
                {
                    return c.Name;
                }).ToList();

                if (!categories.Any())
                {
                    SetMessage(Lang.T(Strings.BJF(), Strings.BJf()));
                    Msg.Notify(this, Lang.T(Strings.BJG(), Strings.BJg()), Lang.T(Strings.Cd(), Strings.CE()));
                    return;
                }

                if (isInitialized && !isBusy && !isApplying)
                {
                    this.LoadFromScreen(true);
                    if (CopyOnRunCheck != null && CopyOnRunCheck.IsChecked.GetValueOrDefault())
                    {
                        this.BindGrid(true, null);
                        return;
                    }
                }

                if (hasExistingMtoData && !isBusy && !isApplying)
                {
                    if (Msg.Show(Lang.T(Strings.BJH(), Strings.BJh()), Lang.T(Strings.ym(), Strings.BiE()), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        SetMessage(Lang.T(Strings.BJI(), Strings.BJi()));
                        return;
                    }
                }

                List<string> parameterNames = mtoParameterItems.Where((ParameterItem p) => p.IsSelected).Select((ParameterItem p) => p.Name).ToList();
                this.BuildMaterialTable(categories, parameterNames);
            }
            catch (Exception ex)
            {
                ShowError(Lang.T(Strings.BJJ(), Strings.BJj()), ex);
            }
        }
    }
}
