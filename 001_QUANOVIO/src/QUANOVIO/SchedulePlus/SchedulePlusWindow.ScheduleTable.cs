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
        private void BuildSchedule(List<string> categories, List<string> parameters)
        {
            issueElements = null;
            SetControlsEnabled(true);
            try
            {
                var doc = uiApplication.ActiveUIDocument?.Document;
                if (doc == null) return;

                SetMessage(Lang.T(Strings.BiT(), Strings.Bit()));
                Mouse.OverrideCursor = Cursors.Wait;

                // This must run before any rows are added, even when a cached table will replace
                // it, because it also clears the per-build name, column-kind and format caches.
                scheduleTable = CreateResultTable(parameters);
                int num = 0;
                int num2 = 0;

                View activeView = this.ScopeIsView ? this.ResolveSavedView(doc) : null;

                ResolveActiveDesignOption(doc);

                RebuildPhaseGate(doc);

                filterSuspended = false;
                // This captures the same categories and parameters, so a later rerun repeats this
                // exact build.
                pendingAction = () => BuildSchedule(categories, parameters);
                scheduleNames = new List<string>();

                List<string> all = new List<string>();
                string text = BuildSignature(categories, parameters, false);
                PreloadEntry preloaded = TakePreloaded(text);
                bool flag = false;

                // A cached entry is reused only when its signature matches and its columns equal
                // the freshly built table. It is copied so grid edits never change the cached
                // table.
                if (preloaded != null && ColumnNamesMatch(preloaded.Table, scheduleTable))
                {
                    scheduleTable = preloaded.Table.Copy();
                    num = preloaded.RowCount;
                    num2 = preloaded.ColumnCount;
                    flag = true;
                }

                if (!flag)
                {
                    foreach (string categoryName in categories)
                    {
                        var category = FindBuiltInCategory(doc, categoryName);
                        if (category.HasValue)
                        {
                            IEnumerable<Element> enumerable;
                            if (activeView != null)
                            {
                                enumerable = new FilteredElementCollector(doc, activeView.Id).OfCategory(category.Value).WhereElementIsNotElementType().ToElements();
                            }
                            else
                            {
                                enumerable = new FilteredElementCollector(doc).OfCategory(category.Value).WhereElementIsNotElementType().ToElements();
                            }
                            foreach (Element element in enumerable)
                            {
                                // Host elements must pass both the design-option check and the
                                // phase gate. Linked elements below go through FilterByPhase with
                                // the link's remapped gate only.
                                if (this.IsElementInActiveOption(doc, element) && this.PassesPhaseGate(element))
                                {
                                    if (this.AddElementRow(element, categoryName, -1L, false, parameters)) num++;
                                }
                            }

                            if (this.IncludeLinks)
                            {
                                // Links are collected again for every category in the loop.
                                var links = LinkTree.Collect(doc, activeView);
                                foreach (var link in links)
                                {
                                    Document linkDoc = link.Document;
                                    if (linkDoc != null)
                                    {
                                        PhaseGate phaseGate = this.GetRemappedGate(linkDoc);
                                        this.RecordClosedWorksets(linkDoc, link.Name);
                                        // The host link instance id is stored on each linked row;
                                        // GetElementName later resolves it in the host document.
                                        long num3 = ToLong(link.HostInstanceId);
                                        string name = link.Name;
                                        // Linked elements cannot be collected through a host view.
                                        // In view scope they are filtered by bounding-box overlap
                                        // with an outline built from the view and the link
                                        // transform instead.
                                        Outline outline = activeView != null ? ComputeViewOutline(activeView, link.Transform) : null;

                                        FilteredElementCollector filteredElementCollector2 =
                                             new FilteredElementCollector(linkDoc).OfCategory(category.Value).WhereElementIsNotElementType();
                                        if (outline != null)
                                        {
                                            filteredElementCollector2 = filteredElementCollector2.WherePasses(new BoundingBoxIntersectsFilter(outline));
                                        }

                                        foreach (Element element2 in this.FilterByPhase(phaseGate, filteredElementCollector2.ToElements(), name))
                                        {
                                            // Linked rows get a prefixed category label;
                                            // StripPrefix removes the same prefix.
                                            if (this.AddElementRow(element2, Strings.Big() + categoryName, num3, true, parameters, name))
                                            {
                                                num2++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            all.Add(categoryName);
                        }
                    }
                }
                if (!flag)
                {
                    // Only freshly collected results are cached; a cache hit is not stored again.
                    this.PreloadSchedule(text, scheduleTable, num, num2, 0);
                }
                // The copy is taken after the rows are final and before the grid is bound,
                // together with IsDirty = false.
                snapshotTable = scheduleTable.Copy();
                selectedIds.Clear();
                this.IsDirty = false;
                MainGrid.ItemsSource = scheduleTable.DefaultView;
                tabControl.SelectedIndex = 0;
                RefreshSchedule(scheduleTable);

                UpdateUnsavedMarker();
                this.ShowFilteredCount(num + num2);
                SetModeBadge(this.ScopeIsView);
                UpdatePhaseBadge();
                ResetHeaderHeights();
                UpdateSummaries();

                if (num2 > 0)
                {
                    NoticeBorder.Visibility = Visibility.Visible;
                    NoticeText.Text = Lang.T(
                        Strings.BiH() + num2.ToString(Strings.zJ()) + Strings.Tb(),
                        Strings.Bih() + num2.ToString(Strings.zJ()));
                }
                else
                {
                    NoticeBorder.Visibility = Visibility.Collapsed;
                }

                string text3 = Lang.T(Strings.BiU(), Strings.Biu())
                    + num.ToString(Strings.zJ())
                    + Lang.T(Strings.Tb(), Strings.Bij())
                    + (num2 > 0
                        ? Lang.T(Strings.BIk(), Strings.BIL()) + num2.ToString(Strings.zJ()) + Lang.T(Strings.Tb(), string.Empty)
                        : string.Empty);
                text3 += BuildStatusSummary();

                if (flag)
                {
                    text3 += Lang.T(Strings.BiV(), Strings.Biv());
                }

                if (num + num2 == 0)
                {
                    text3 += this.DescribeViewScope(doc, activeView);
                }
                if (all.Count > 0)
                {
                    // At most the first three unknown category names are listed, with a trailing
                    // marker when there are more.
                    text3 += Lang.T(
                        Strings.BiW() + all.Count + Strings.Biw() + string.Join(Strings.Bz(), all.Take(3)) + ((all.Count > 3) ? Strings.le() : string.Empty),
                        Strings.agY() + all.Count + Strings.BiX() + string.Join(Strings.Bz(), all.Take(3)) + ((all.Count > 3) ? Strings.le() : string.Empty));
                }
                SetMessage(text3);
            }
            catch (Exception ex)
            {
                ShowError(Lang.T(Strings.Bix(), Strings.BiY()), ex);
            }
            finally
            {
                // This also runs after the early return for a missing document.
                Mouse.OverrideCursor = null;
            }
        }

        private void BindGrid(bool secondary, List<string> parameterNames)
        {
            try
            {
                // In secondary mode parameterNames is ignored; the selected secondary parameters
                // define the columns.
                if (secondary)
                {
                    List<string> list = parameterItems2.Where((ParameterItem p) => p.IsSelected).Select((ParameterItem p) => p.Name).ToList();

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

                    foreach (string name in list)
                    {
                        // Parameter names that repeat a fixed column or each other are added only
                        // once.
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

        private static string StripPrefix(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // A null value becomes an empty string. The prefix is matched ordinally, and only
                // the remainder is trimmed.
                return value ?? string.Empty;
            }
            if (!value.StartsWith(Strings.Big(), StringComparison.Ordinal))
            {
                return value;
            }
            return value.Substring(Strings.Big().Length).Trim();
        }

        private DataTable ExportTable(ExcelExportOptions options)
        {
            if (options == null)
            {
                options = new ExcelExportOptions();
            }

            // Tab 0 exports the schedule; any other tab exports the secondary table.
            bool flag = this.tabControl.SelectedIndex == 0;
            DataTable dataTable = flag ? this.scheduleTable : this.mtoTable;
            if (dataTable == null || dataTable.Rows.Count == 0)
            {
                // Returns null when the active tab's table is missing or empty; callers must
                // handle that.
                return null;
            }

            DataGrid grid = flag ? this.MainGrid : this.SecondaryGrid;
            // The grid's own view is preferred so its sort carries into the export.
            DataView dataView = (grid?.ItemsSource) as DataView;
            DataTable table = dataView?.Table ?? dataTable;
            DataView view = dataView ?? table.DefaultView;
            // With HasHeader false, the grid's row filter is dropped but its sort is kept, so
            // every row is exported in on-screen order.
            if (!options.HasHeader)
            {
                view = new DataView(table)
                {
                    RowFilter = string.Empty,
                    Sort = view.Sort
                };
            }

            List<string> columnNames = (from DataColumn c in table.Columns
                               select c.ColumnName into name
                               where name != string.Empty
                               select name).ToList();
            bool flag2 = false;
            // The id column is exported under the aNr name only when no aNr column exists already.
            // It is then placed first.
            if (!columnNames.Contains(Strings.aNr())
                && table.Columns.Contains(Strings.awW()))
            {
                columnNames.Insert(0, Strings.awW());
                flag2 = true;
            }

            bool flag3 = false;
            if (table.Columns.Contains(Strings.awX())
                && HasCheckedRows(table)
                && !columnNames.Contains(Strings.Bhq()))
            {
                // The parent-id column is added only when some rows are checked, and sits after
                // the id column if that was inserted.
                columnNames.Insert(flag2 ? 1 : 0, Strings.awX());
                flag3 = true;
            }

            bool flag4 = false;
            if (table.Columns.Contains(Strings.aXD())
                && !columnNames.Contains(Strings.BhQ()))
            {
                // The document column goes right after the parent-id column when that was
                // inserted, otherwise after the id column or at the front. With all three
                // inserted, the order starts id, parent id, document.
                int index = flag3
                    ? columnNames.IndexOf(Strings.awX()) + 1
                    : (flag2 ? 1 : 0);
                columnNames.Insert(index, Strings.aXD());
                flag4 = true;
            }

            // Passing false keeps duplicate rows.
            DataTable dataTable2 = view.ToTable(false, ResolveColumns(table, columnNames).ToArray());
            if (flag2)
            {
                // Renames happen only after ToTable, because ResolveColumns and ToTable look
                // columns up by their source names.
                dataTable2.Columns[Strings.awW()].ColumnName = Strings.aNr();
            }

            if (flag3)
            {
                dataTable2.Columns[Strings.awX()].ColumnName = Strings.Bhq();
            }

            if (flag4)
            {
                dataTable2.Columns[Strings.aXD()].ColumnName = Strings.BhQ();
                this.FillDocumentColumn(dataTable2);
            }

            foreach (DataRow row in dataTable2.Rows)
            {
                foreach (DataColumn column in dataTable2.Columns)
                {
                    // This marker is what AddElementRow writes for a missing or non-target value,
                    // so exported cells show it as blank.
                    if (row[column]?.ToString() == Strings.SH())
                    {
                        row[column] = string.Empty;
                    }
                }
            }

            // Numeric normalisation and formatting run only when hasFooter is set.
            if (options.hasFooter)
            {
                this.NormalizeNumericColumns(dataTable2);
                this.FormatNumericStrings(dataTable2);
            }

            // Helper columns are removed last, after the renames and the document fill have used
            // them.
            this.RemoveHelperColumns(dataTable2);
            return dataTable2;
        }

        private void ConfirmAndOpen(string message, string path, int count)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // A count of 0 or 1 uses the singular wording.
            string text2 = count <= 1 ? Lang.T(Strings.aai(), Strings.aaJ()) : Lang.T(Strings.BJB(), Strings.BJb());
            MessageBoxResult messageBoxResult = Msg.Show(this, message + text2,
                Lang.T(Strings.BJC(), Strings.adQ()),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (messageBoxResult == MessageBoxResult.Yes)
            {
                SchedulePlusWindow.OpenPath(path);
            }
        }

        private static void OpenPath(string path)
        {
            try
            {
                // UseShellExecute is needed so the file opens in its associated application; on
                // .NET it defaults to false.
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

        private static void OpenFolder(string path)
        {
            try
            {
                // On failure this falls back to the containing directory, and any further error is
                // ignored.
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

        private void FillDocumentColumn(DataTable table)
        {
            if (table == null || !table.Columns.Contains(Strings.BhQ()))
            {
                return;
            }
            string text = StripRevitExtension(GetDocumentTitle());
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            foreach (DataRow dataRow in table.Rows)
            {
                // Only blank or whitespace cells are filled; existing document names are kept.
                if (string.IsNullOrWhiteSpace(dataRow[Strings.BhQ()]?.ToString()))
                {
                    dataRow[Strings.BhQ()] = text;
                }
            }
        }

        private static string StripRevitExtension(string name)
        {
            name = (name ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                return string.Empty;
            }
            if (name.EndsWith(Strings.agL(), StringComparison.OrdinalIgnoreCase))
            {
                // This cuts a fixed four characters, so it is correct only while that suffix is
                // four characters long.
                name = name.Substring(0, name.Length - 4);
            }
            return name.Trim();
        }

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
                // Unsaved documents have an empty PathName, so the title is used instead; any
                // exception yields an empty string.
                return !string.IsNullOrEmpty(pathName)
                    ? Path.GetFileName(pathName)
                    : (document.Title ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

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
            dataTable.Columns.Add(Strings.awW(), typeof(long));
            dataTable.Columns.Add(Strings.awX(), typeof(long));
            dataTable.Columns.Add(Strings.aww(), typeof(bool));
            dataTable.Columns.Add(Strings.aXD(), typeof(string));
            dataTable.Columns.Add(Strings.aXC(), typeof(string));
            dataTable.Columns.Add(Strings.Biy(), typeof(string));
            dataTable.Columns.Add(Strings.BiZ(), typeof(long));
            dataTable.Columns.Add(Strings.Biz(), typeof(bool));
            // These two columns are added only when requested, ahead of the other parameters. The
            // loop below skips them so they are never added twice.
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

                // Duplicate parameter names produce a single column.
                if (!dataTable.Columns.Contains(name))
                {
                    dataTable.Columns.Add(name, typeof(string));
                }
            }

            dataTable.DefaultView.Sort = Strings.BJc();
            return dataTable;
        }

        private static string GetDocumentPath(Element element)
        {
            try
            {
                string pathName = element?.Document?.PathName;
                // Returns null for a null element, a blank path or any exception.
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
                // A missing box or an unknown index falls back to Both.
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

        private bool AddElementRow(Element element, string text, long num, bool bl, List<string> list, string text2 = "")
        {
            // Rejected elements return false so the caller does not count them.
            if (!Composites.Passes(element, this.CompositeMode))
            {
                return false;
            }
            List<KeyValuePair<string, double>> list2 = null;
            DataRow dataRow = scheduleTable.NewRow();
            dataRow[Strings.awW()] = ToLong(element.Id);
            dataRow[Strings.awX()] = num;
            // The parent id is -1 for host rows. The document path is filled only for linked rows.
            dataRow[Strings.aww()] = bl;
            dataRow[Strings.aXD()] = text2;
            dataRow[Strings.aXC()] = bl ? (GetDocumentPath(element) ?? string.Empty) : string.Empty;
            dataRow[Strings.Biy()] = text;

            if (scheduleTable.Columns.Contains(Strings.aNr()))
            {
                dataRow[Strings.aNr()] = ToLong(element.Id).ToString();
            }
            if (scheduleTable.Columns.Contains(Strings.BhQ()))
            {
                // Linked rows use the link name, with a fallback text when it is empty; host rows
                // use the current document title.
                dataRow[Strings.BhQ()] = bl
                    ? (string.IsNullOrEmpty(text2) ? Lang.T(Strings.BJD(), Strings.BJd()) : text2)
                    : this.GetDocumentTitle();
            }

            foreach (string text3 in list)
            {
                if (text3 == Strings.aNr()
                    || text3 == Strings.BhQ())
                {
                    continue;
                }

                if (text3 == Strings.acq())
                {
                    dataRow[text3] = element.Category?.Name ?? string.Empty;
                }
                else if (text3 == Strings.BhR())
                {
                    dataRow[text3] = bl ? (text2 ?? string.Empty) : string.Empty;
                }
                else if (text3 == Strings.Bhr())
                {
                    dataRow[text3] = bl ? this.GetElementName(num) : string.Empty;
                }
                else
                {
                    Parameter parameter = ParamKey.Find(element, text3);
                    // The fallback lookup by bare name runs only for non-user keys. Read-only
                    // parameters found this way are recorded in knownColumns.
                    if (parameter == null && ParamKey.KindOfKey(text3) != ParamKind.User)
                    {
                        parameter = SchedulableFieldService.GetParameter(element, ParamKey.Bare(text3));
                        if (parameter != null && parameter.IsReadOnly)
                        {
                            knownColumns.Add(text3);
                        }
                    }

                    if (parameter != null && parameter.StorageType == StorageType.ElementId)
                    {
                        // A single Primary result makes the column Primary for the whole build.
                        // Secondary is set only while the column is still unclassified, so it
                        // never downgrades an earlier Primary.
                        if (ClassifyParameter(parameter, element.Document) == ColumnEditMode.Primary)
                        {
                            columnKinds[text3] = ColumnEditMode.Primary;
                        }
                        else if (!columnKinds.ContainsKey(text3))
                        {
                            columnKinds[text3] = ColumnEditMode.Secondary;
                        }
                    }
                    FormatOptions formatOptions = (parameter != null) ? this.GetFormatOptions(parameter, text3) : null;
                    dataRow[text3] = ((parameter != null) ? FormatParameterValue(parameter, element.Document, formatOptions) : Strings.SH());

                    // For linked rows, plan parameters show the marker unless the link's document
                    // is the copy target. For a target document, a missing parameter becomes an
                    // empty string instead of the marker.
                    if (bl && this.IsPlanParameter(text3))
                    {
                        if (!copyLinkResult.IsTarget(GetDocumentPath(element)))
                        {
                            dataRow[text3] = Strings.SH();
                        }
                        else if (parameter == null)
                        {
                            dataRow[text3] = string.Empty;
                        }
                    }

                    // Display-unit values are gathered here and written only after the row has
                    // been added to the table.
                    if (parameter != null && parameter.StorageType == StorageType.Double
                        && SchedUnits.TryToDisplayUnits(parameter, formatOptions, parameter.AsDouble(), out var num2, HostDocument))
                    {
                        if (list2 == null)
                        {
                            list2 = new List<KeyValuePair<string, double>>();
                        }
                        list2.Add(new KeyValuePair<string, double>(text3, num2));
                    }
                }
            }
            // The stored index is the row count before the add, so it records 0-based insertion
            // order. With 3 rows already present, this row gets 3.
            dataRow[Strings.BiZ()] = (long)scheduleTable.Rows.Count;
            dataRow[Strings.Biz()] = true;
            scheduleTable.Rows.Add(dataRow);
            if (list2 != null)
            {
                foreach (KeyValuePair<string, double> item in list2)
                {
                    SetRowValue(scheduleTable, dataRow, item.Key, item.Value);
                }
            }
            return true;
        }

        private string GetElementName(long id)
        {
            // Host rows pass -1, so they always get an empty name.
            if (id <= 0L)
            {
                return string.Empty;
            }

            if (elementNameCache.TryGetValue(id, out var value))
            {
                return value;
            }

            string text = string.Empty;
            try
            {
                Document document = this.uiApplication.ActiveUIDocument?.Document;
                Element element = document?.GetElement(QUANOVIO.IssueRecord.Utils.ElementIdHelper.Create(id));
                text = element?.Name ?? string.Empty;
            }
            catch
            {
            }

            // Empty results and failed lookups are cached too, so they are not retried until
            // CreateResultTable clears the cache.
            elementNameCache[id] = text;
            return text;
        }

        private void OnRunClicked2(object sender, RoutedEventArgs e)
        {
            try
            {
                SetMessage(Lang.T(Strings.BJE(), Strings.BJe()));

                List<string> list = mtoCategoryItems.Where(delegate (CategoryItem c)
                {
                    return c.IsSelected;
                }).Select(delegate (CategoryItem c)
                {
                    return c.Name;
                }).ToList();

                // With no category selected, the user is told and nothing is built.
                if (!list.Any())
                {
                    SetMessage(Lang.T(Strings.BJF(), Strings.BJf()));
                    Msg.Notify(this, Lang.T(Strings.BJG(), Strings.BJg()), Lang.T(Strings.Cd(), Strings.CE()));
                    return;
                }

                // When the window is idle, the screen state is loaded first. With copy-on-run
                // checked, only the secondary grid is rebound and no build runs.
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
                    // Any answer other than Yes cancels the run and keeps the existing data.
                    if (Msg.Show(Lang.T(Strings.BJH(), Strings.BJh()), Lang.T(Strings.ym(), Strings.BiE()), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        SetMessage(Lang.T(Strings.BJI(), Strings.BJi()));
                        return;
                    }
                }

                List<string> shell = parameterItems2.Where((ParameterItem p) => p.IsSelected).Select((ParameterItem p) => p.Name).ToList();
                this.BuildSchedule2(list, shell);
            }
            catch (Exception ex)
            {
                ShowError(Lang.T(Strings.BJJ(), Strings.BJj()), ex);
            }
        }
    }
}
