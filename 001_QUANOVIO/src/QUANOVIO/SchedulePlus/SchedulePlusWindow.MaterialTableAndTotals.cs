/*
 * Builds a material take-off table from Revit model elements, binds it to the second grid and
 * keeps a totals footer for both schedule grids. BuildMaterialTable either reuses a preloaded
 * table whose signature and columns match, or walks each checked category in the host document
 * (and, if enabled, in every linked document), calling AddElementRows to add one row per element
 * and material. AddElementRows reads materials through the per-build cache in GetMaterial and
 * counts failed quantity reads in rowCount, which the build reports at the end.
 * OnAutoGeneratingColumn styles each grid column as it is generated, and UpdateTotalsSummary sums
 * numeric cells for totaled, visible parameters, using TryParseNumber, CountDecimals and
 * RoundingTolerance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace QUANOVIO.SchedulePlus
{
    using Strings = global::Resources.Strings;

    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// Rebuilds mtoTable from the checked category keys and the user parameter columns, shows
        /// it on the second tab and writes a status message with row counts. Any exception goes to
        /// ShowError, and the wait cursor is always restored in finally.
        /// </summary>
        private void BuildMaterialTable(List<string> checkedKeys, List<string> checkedUserKeys)
        {
            // The applier holds the checked keys and values; its ApplyValues is stored below as
            // both pendingAction and applyFieldAction.
            FlaggedValuesApplier applier = new FlaggedValuesApplier();
            applier.Window = this;
            applier.Items = checkedKeys;
            applier.Values = checkedUserKeys;
            try
            {
                Autodesk.Revit.DB.Document doc = uiApplication.ActiveUIDocument?.Document;
                // Without an active document the method stops here, before the table or any state
                // is reset.
                if (doc == null) { SetMessage(QUANOVIO.Shared.Lang.T(Strings.BJK(), Strings.BJk())); return; }

                SetMessage(QUANOVIO.Shared.Lang.T(Strings.BJL(), Strings.BJl()));
                Mouse.OverrideCursor = Cursors.Wait;

                // rowCount counts failed area and volume reads during this build, so it must start
                // at zero.
                rowCount = 0;
                // The fixed columns come first: three long id columns (element id, material id and
                // parent link instance id, as AddElementRows fills them), a linked flag, text
                // columns, a long sequence number and an included flag that the totals honour.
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

                // User parameter columns are added once each, so a duplicated key does not make
                // Add throw.
                foreach (string ck in checkedUserKeys)
                    if (!mtoTable.Columns.Contains(ck)) mtoTable.Columns.Add(ck, typeof(string));

                mtoTable.DefaultView.Sort = Strings.BJc();
                int totalRows = 0;
                int linkedRows = 0;

                View scopedView = ScopeIsView ? ResolveSavedView(doc) : null;

                RebuildPhaseGate(doc);

                filterSuspended = false;
                pendingAction = new Action(applier.ApplyValues);
                scheduleNames = new List<string>();
                applyFieldAction = pendingAction;
                // Clearing the cache here keeps materials from an earlier build or a reloaded
                // document from being reused.
                materialCache.Clear();
                SetMaterialParamNames(checkedUserKeys);

                List<string> skippedCategoryKeys = new List<string>();
                int matchedElements = 0;
                int elementsWithoutRows = 0;
                // The signature identifies this category and parameter selection; a matching
                // preloaded table is taken instead of querying the model again.
                string signature = BuildDefaultSignature(checkedKeys, checkedUserKeys);
                PreloadEntry preload = TakePreloaded(signature);
                bool reused = false;

                // A preload is used only when its columns match the freshly built schema. It is
                // copied so edits to the grid do not change the cached table, and the sort has to
                // be set again on the copy's view.
                if (preload != null && ColumnNamesMatch(preload.Table, mtoTable))
                {
                    mtoTable = preload.Table.Copy();
                    mtoTable.DefaultView.Sort = Strings.BJc();
                    totalRows = preload.HostRows;
                    linkedRows = preload.LinkedRows;
                    reused = true;
                }

                // On reuse these loops are skipped, so matchedElements, elementsWithoutRows and
                // skippedCategoryKeys stay at zero and empty, and only the preloaded row counts
                // are reported.
                if (!reused)
                {
                    foreach (string catKey in checkedKeys)
                    {
                        Autodesk.Revit.DB.BuiltInCategory? builtInCategoryQuery = FindBuiltInCategory(doc, catKey);
                        // Keys that do not map to a built-in category are collected and named in
                        // the status message instead of failing the build.
                        if (!builtInCategoryQuery.HasValue)
                        {
                            skippedCategoryKeys.Add(catKey);
                            continue;
                        }

                        // When the scope is a saved view, only elements visible in that view are
                        // collected; otherwise the whole document is searched. Element types are
                        // excluded in both cases.
                        FilteredElementCollector collectorQuery = (scopedView != null)
                            ? new FilteredElementCollector(doc, scopedView.Id).OfCategory(builtInCategoryQuery.Value).WhereElementIsNotElementType()
                            : new FilteredElementCollector(doc).OfCategory(builtInCategoryQuery.Value).WhereElementIsNotElementType();

                        foreach (Element element in collectorQuery.ToElements())
                        {
                            if (!PassesPhaseGate(element))
                            {
                                continue;
                            }
                            matchedElements++;
                            int added = AddElementRows(doc, element, catKey, -1L, false, checkedUserKeys, Strings.p());
                            // An element that passes the phase gate but yields no rows (no
                            // materials, or rejected by the composite filter) is counted so the
                            // message can explain an empty or thin result.
                            if (added == 0)
                            {
                                elementsWithoutRows++;
                            }
                            totalRows += added;
                        }

                        // Linked documents are collected again for every category. Their
                        // collectors are never limited to the saved view, and linked elements do
                        // not count toward matchedElements or elementsWithoutRows.
                        if (IncludeLinks)
                        {
                            foreach (QUANOVIO.Shared.LinkedDocRef linked in QUANOVIO.Shared.LinkTree.Collect(doc, null))
                            {
                                Document linkedDoc = linked.Document;
                                if (linkedDoc == null)
                                {
                                    continue;
                                }

                                // Each linked document gets a phase gate remapped to its own
                                // phases. Its closed worksets are recorded under the link name,
                                // which is also the status label for its rows.
                                PhaseGate linkedGate = GetRemappedGate(linkedDoc);
                                RecordClosedWorksets(linkedDoc, linked.Name);

                                long hostInstId = ToLong(linked.HostInstanceId);

                                string linkStatus = linked.Name;
                                FilteredElementCollector collectorLinked = new FilteredElementCollector(linkedDoc)
                                    .OfCategory(builtInCategoryQuery.Value)
                                    .WhereElementIsNotElementType();

                                foreach (Element linkedElement in FilterByPhase(linkedGate, collectorLinked.ToElements(), linkStatus))
                                {
                                    // Linked rows get a category key with a fixed prefix, the host
                                    // link instance id as parent and the linked flag, so they can
                                    // be told apart from host rows with the same element id.
                                    int addedLinked = AddElementRows(linkedDoc, linkedElement,
                                        Strings.Big() + catKey,
                                        hostInstId, true,
                                        checkedUserKeys, linkStatus);
                                    totalRows += addedLinked;
                                    linkedRows += addedLinked;
                                }
                            }
                        }
                    }
                }

                if (!reused)
                {
                    // A freshly built table is stored under its signature so a later build with
                    // the same selection can reuse it.
                    PreloadSchedule(signature, mtoTable, totalRows, linkedRows, 0);
                }

                // A copy of the finished table is kept as the untouched original, separate from
                // the table the grid edits.
                linkedOriginalData = mtoTable.Copy();
                hasExistingMtoData = false;

                SecondaryGrid.ItemsSource = mtoTable.DefaultView;
                tabControl.SelectedIndex = 1;
                RefreshSchedule(mtoTable);
                UpdateUnsavedMarker();
                EmptyStateBorderTwo.Visibility = Visibility.Visible;

                // The count text is passed in two language variants; Lang.T picks one.
                string countText = Strings.BJM() + totalRows.ToString(Strings.zJ()) + Strings.zj();
                EmptyStateTextTwo.Text = QUANOVIO.Shared.Lang.T(countText, Strings.BJM() + totalRows.ToString(Strings.zJ()) + Strings.zK());
                SetModeBadge(ScopeIsView);
                UpdatePhaseBadge();
                ResetHeaderHeights();
                UpdateSummaries();

                EmptyStateBorderTwo.Visibility = Visibility.Visible;
                // The message is built in pieces: total rows, linked rows only if there are any,
                // then the status summary and the reuse note.
                string successMsg = QUANOVIO.Shared.Lang.T(Strings.BJm(), Strings.BJN()) + totalRows.ToString(Strings.zJ()) + QUANOVIO.Shared.Lang.T(Strings.BJn(), Strings.BJO())
                    + (linkedRows > 0 ? QUANOVIO.Shared.Lang.T(Strings.Baj(), Strings.BiK()) + linkedRows.ToString() + QUANOVIO.Shared.Lang.T(Strings.aHv(), Strings.BJo()) : Strings.p())
                    + BuildStatusSummary();
                if (reused) successMsg += QUANOVIO.Shared.Lang.T(Strings.BiV(), Strings.Biv());

                if (skippedCategoryKeys.Count > 0)
                {
                    string skippedList = string.Join(Strings.Bz(), skippedCategoryKeys.Take(3));
                    successMsg += QUANOVIO.Shared.Lang.T(
                        Strings.BJP() + skippedCategoryKeys.Count.ToString() + Strings.Biw() + skippedList,
                        Strings.agY() + skippedCategoryKeys.Count.ToString() + Strings.BJp() + skippedList);
                }

                // With no rows the message separates two cases: nothing matched (the view scope is
                // described) or elements matched but none had usable materials.
                if (totalRows == 0)
                {
                    if (matchedElements == 0)
                    {
                        successMsg += DescribeViewScope(doc, scopedView);
                    }
                    else
                    {
                        successMsg += QUANOVIO.Shared.Lang.T(
                            Strings.BJQ() + matchedElements.ToString(Strings.zJ()) + Strings.BJq(),
                            Strings.BJR() + matchedElements.ToString(Strings.zJ()) + Strings.BJr());
                    }
                }
                else if (elementsWithoutRows > 0)
                {
                    successMsg += QUANOVIO.Shared.Lang.T(
                        Strings.BJS() + elementsWithoutRows.ToString(Strings.zJ()) + Strings.BJs(),
                        Strings.gn() + elementsWithoutRows.ToString(Strings.zJ()) + Strings.BJT());
                }

                // rowCount is above zero only when some area or volume reads threw and were
                // recorded as 0.
                if (rowCount > 0)
                {
                    successMsg += QUANOVIO.Shared.Lang.T(
                        Strings.BJt() + rowCount.ToString(Strings.zJ()) + Strings.BJU(),
                        Strings.agY() + rowCount.ToString(Strings.zJ()) + Strings.BJu());
                }

                SetMessage(successMsg);
            }
            catch (Exception ex)
            {
                ShowError(QUANOVIO.Shared.Lang.T(Strings.BJJ(), Strings.BJj()), ex);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Returns the material for an id in a given document, caching per document key and id so
        /// the same id in different linked documents does not collide. For example, id 123 in the
        /// host and id 123 in a link get two separate cache entries.
        /// </summary>
        private Material GetMaterial(Document doc, ElementId materialId)
        {
            string key = QUANOVIO.Shared.DocKey.For(doc) + Strings.gS() + ToLong(materialId).ToString();
            Material cachedMaterial;
            if (materialCache.TryGetValue(key, out cachedMaterial)) return cachedMaterial;

            try { cachedMaterial = doc.GetElement(materialId) as Material; }
            catch { cachedMaterial = null; }

            // Null results are cached as well, so a missing or unreadable material is looked up
            // only once per build. BuildMaterialTable clears the cache before each build.
            materialCache[key] = cachedMaterial;
            return cachedMaterial;
        }

        /// <summary>
        /// Reads the material area from Revit; the flag is passed through as Revit's paint-material
        /// argument. A failed read returns 0 and increments rowCount only for the false call, so
        /// each row's failures are counted once for area and once for volume at most.
        /// </summary>
        private double GetMaterialArea(Element element, ElementId materialId, bool asArea)
        {
            try { return element.GetMaterialArea(materialId, asArea); }
            catch
            {
                if (!asArea) rowCount++;
                return 0.0;
            }
        }

        /// <summary>
        /// Reads the material volume, returning 0 and incrementing rowCount when Revit throws.
        /// </summary>
        private double GetMaterialVolume(Element element, ElementId materialId)
        {
            try { return element.GetMaterialVolume(materialId); }
            catch
            {
                rowCount++;
                return 0.0;
            }
        }

        /// <summary>
        /// Adds one row per material of the element and returns how many rows were added, or 0 when
        /// the composite filter rejects the element or no material ids are found.
        /// </summary>
        private int AddElementRows(Document doc, Element element, string catKey, long parentInstanceId, bool isLinked, List<string> checkedKeys, string statusLabel = "")
        {
            if (!(QUANOVIO.Shared.Composites.Passes(element, CompositeMode))) return 0;

            // Non-paint material ids are tried first; only when there are none are paint material
            // ids requested, and a failure there leaves the list empty.
            List<ElementId> materialIds = element.GetMaterialIds(false).ToList();
            if (materialIds.Count == 0)
            {
                try { materialIds = element.GetMaterialIds(true).ToList(); } catch { }
            }

            if ((materialIds.Count == 0))
            {
                return 0;
            }

            int rows = 0;
            foreach (ElementId materialId in materialIds)
            {
                Material material = this.GetMaterial(doc, materialId);
                string materialName = (material != null) ? material.Name : null;
                // A material that cannot be read still gets a row, under a localized placeholder
                // name.
                if (materialName == null)
                {
                    materialName = QUANOVIO.Shared.Lang.T(Strings.BJV(), Strings.BJv());
                }

                double qtyNonCore = this.GetMaterialArea(element, materialId, false);
                double qtyVol = this.GetMaterialVolume(element, materialId);
                double qtyCore = this.GetMaterialArea(element, materialId, true);

                DataRow row = mtoTable.NewRow();
                row[Strings.awW()] = ToLong(element.Id);
                row[Strings.axP()] = ToLong(materialId);
                row[Strings.awX()] = parentInstanceId;
                row[Strings.aww()] = isLinked;
                row[Strings.aXD()] = statusLabel;
                row[Strings.aXC()] = isLinked ? (GetDocumentPath(element) ?? Strings.p())
                                             : Strings.p();
                row[Strings.Biy()] = catKey;
                row[Strings.axp()] = materialName;

                // Revit returns quantities in square and cubic feet; these factors give square and
                // cubic metres. For example, 10 ft² becomes 0.9290304 and 10 ft³ becomes
                // 0.28316846592.
                double sqft = qtyNonCore * 0.09290304;
                double cuft = qtyVol * 0.028316846592;
                double sqftCore = qtyCore * 0.09290304;

                row[Strings.axQ()] = FormatNumber(sqft, this.GetFieldFormat(Strings.axQ(), true), 4);
                row[Strings.axq()] = FormatNumber(cuft, this.GetFieldFormat(Strings.axq(), true), 4);
                row[Strings.axR()] = FormatNumber(sqftCore, this.GetFieldFormat(Strings.axR(), true), 4);

                // Numeric values are collected next to the formatted text and written through
                // SetRowValue after the row is added. Each pair is a column key and its number in
                // display units.
                var converted = new List<KeyValuePair<string, double>>
                {
                    new KeyValuePair<string, double>(Strings.axQ(), sqft),
                    new KeyValuePair<string, double>(Strings.axq(), cuft),
                    new KeyValuePair<string, double>(Strings.axR(), sqftCore)
                };

                // Parameters listed in the user keys but missing as columns are skipped silently.
                foreach (string userKey in checkedKeys)
                {
                    if (!mtoTable.Columns.Contains(userKey))
                    {
                        continue;
                    }

                    Parameter param = null;
                    Document projectUnitsDoc = doc;
                    // Link-named keys are read from the material, with the prefix stripped, and
                    // use the material's document for units. If the material is missing, the cell
                    // gets the placeholder.
                    if (IsLinkName(userKey))
                    {
                        if (material == null)
                        {
                            row[userKey] = Strings.SH();
                            continue;
                        }
                        param = ParamKey.Find(material, ParamKey.Make(StripLinkPrefix(ParamKey.Bare(userKey)), ParamKey.KindOfKey(userKey), ParamKey.TagOfKey(userKey)));
                        projectUnitsDoc = material.Document;
                    }
                    else
                    {
                        // Other keys are read from the element first. Non-User kinds fall back to
                        // the schedulable field lookup by bare name.
                        param = ParamKey.Find(element, userKey);
                        if (param == null && ParamKey.KindOfKey(userKey) != ParamKind.User)
                        {
                            param = SchedulableFieldService.GetParameter(element, ParamKey.Bare(userKey));
                        }
                        projectUnitsDoc = element.Document;
                    }

                    // Display formats always come from the host document, even for parameters of
                    // linked elements, while formatting the value uses the owning document.
                    Document projectFormatDoc = HostDocument;
                    FormatOptions projectFormat = null;
                    if (param != null)
                    {
                        projectFormat = (param.StorageType == StorageType.Double) ? SchedUnits.GetProjectFormat(param, projectFormatDoc) : null;
                        projectFormat = SchedUnits.BuildDisplayFormat(projectFormat, param, this.GetFieldFormat(userKey, true), projectFormatDoc);
                    }
                    row[userKey] = (param != null) ? FormatParameterValue(param, projectUnitsDoc, projectFormat) : Strings.SH();

                    double displayValue;
                    // Only double parameters that convert to display units get a numeric companion
                    // value; text, integer and id parameters keep just their formatted string.
                    if ((param != null && param.StorageType == StorageType.Double && SchedUnits.TryToDisplayUnits(param, projectFormat, param.AsDouble(), out displayValue, projectFormatDoc)))
                    {
                        converted.Add(new KeyValuePair<string, double>(userKey, displayValue));
                    }
                }

                // The sequence number is the row count before adding, so the rows are numbered 0,
                // 1, 2, ... in insertion order. Every new row starts as included.
                row[Strings.BiZ()] = (long)mtoTable.Rows.Count;
                row[Strings.Biz()] = true;
                mtoTable.Rows.Add(row);

                foreach (KeyValuePair<string, double> cv in converted)
                {
                    SetRowValue(mtoTable, row, cv.Key, cv.Value);
                }

                rows += 1;
            }

            return rows;
        }

        /// <summary>
        /// Styles each generated column. Keys with the hidden prefix are cancelled. Fixed system
        /// columns get read-only cells, fixed widths and a shared header style. Primary parameter
        /// columns become combo boxes, and editable plan parameters get a highlight.
        /// </summary>
        private void OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            string key = e.PropertyName;

            if (key.StartsWith(Strings.BT()))
            {
                e.Cancel = true;
                return;
            }

            // The default width of 110 and the read-only cell style are applied first, then
            // overridden by the branches below.
            e.Column.Header = GetScheduleHeading(key) ?? ParamKey.Display(key);
            e.Column.Width = new DataGridLength(110);

            e.Column.CellStyle = CreateReadOnlyCellStyle(key);

            if (key == Strings.acq())
            {
                e.Column.IsReadOnly = true;
                e.Column.CellStyle = CreateCellStyle(key, Strings.BJW());
                e.Column.HeaderStyle = (Style)Resources[Strings.BJw()];
            }
            else if (key == Strings.aNr())
            {
                e.Column.IsReadOnly = true;
                e.Column.Width = new DataGridLength(100);
                e.Column.CellStyle = CreateCellStyle(key, Strings.BJW());
                e.Column.HeaderStyle = (Style)Resources[Strings.BJw()];
            }
            else if (key == Strings.BhQ())
            {
                e.Column.IsReadOnly = true;
                e.Column.Width = new DataGridLength(170);
                e.Column.CellStyle = CreateCellStyle(key, Strings.BJW());
                e.Column.HeaderStyle = (Style)Resources[Strings.BJw()];
            }
            else if (key == Strings.BhR() || key == Strings.Bhr())
            {
                e.Column.IsReadOnly = true;
                e.Column.Width = new DataGridLength(170);
                e.Column.CellStyle = CreateCellStyle(key, Strings.BJW());
                e.Column.HeaderStyle = (Style)Resources[Strings.BJw()];
            }
            else if (knownColumns.Contains(key))
            {
                e.Column.IsReadOnly = true;
                e.Column.CellStyle = CreateCellStyle(key, Strings.BJW());
            }
            else
            {
                // Keys not in knownColumns or columnKinds keep the generated column with only the
                // defaults set above.
                ColumnEditMode editMode;
                if (this.columnKinds.TryGetValue(key, out editMode))
                {
                    if (editMode == ColumnEditMode.Primary)
                    {
                        // The combo column replaces the generated one. It binds the selected item
                        // to the same column key and offers hostParamNames as choices.
                        var combo = new DataGridComboBoxColumn
                        {
                            Header = GetScheduleHeading(key) ?? ParamKey.Display(key),
                            Width = new DataGridLength(110),
                            SortMemberPath = key,
                            SelectedItemBinding = new System.Windows.Data.Binding(key),
                            ItemsSource = hostParamNames,
                            CellStyle = CreateReadOnlyCellStyle(key)
                        };
                        e.Column = combo;
                    }
                    else
                    {
                        e.Column.IsReadOnly = true;
                        e.Column.CellStyle = CreateCellStyle(key, Strings.BJW());
                    }
                }
            }

            // The highlight is checked after the branches, so it applies only to plan parameter
            // columns that are still editable.
            if (IsPlanParameter(key) && !e.Column.IsReadOnly)
            {
                Style
                    highlight = new Style(typeof(DataGridCell), Resources[Strings.BJW()] as Style);
                highlight.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 238, 255))));
                AddReadOnlyTrigger(highlight, key);
                e.Column.CellStyle = highlight;

                Style headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), MainGrid.ColumnHeaderStyle);
                headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(124, 58, 237))));
                headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
                headerStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, QUANOVIO.Shared.Lang.T(Strings.BJX(), Strings.BJx())));
                e.Column.HeaderStyle = headerStyle;
            }

            // Alignment, visibility, header template and saved width run last so they apply to
            // whichever column object, generated or replaced, ends up in e.Column.
            this.ApplyTextAlignment(e.Column, key);
            this.ApplyFieldVisibility(e.Column, key);
            this.AssignHeaderTemplate(e.Column);
            this.ApplySavedWidth(MainGrid, e.Column, key);
        }

        /// <summary>
        /// Only collapses columns whose saved format is marked hidden; it never makes a column
        /// visible again, so keys with no format entry keep their current visibility.
        /// </summary>
        private void ApplyFieldVisibility(DataGridColumn col, string key)
        {
            FieldFormat meta;
            if (key == null || this.fieldFormats == null || !this.fieldFormats.TryGetValue(key, out meta) || meta == null)
            {
                return;
            }
            if (meta.Hidden == true)
            {
                col.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Setting NaN makes WPF size both grids' header rows automatically again.
        /// </summary>
        private void ResetHeaderHeights()
        {
            if (MainGrid != null)
            {
                MainGrid.ColumnHeaderHeight = double.NaN;
            }
            if (SecondaryGrid != null)
            {
                SecondaryGrid.ColumnHeaderHeight = double.NaN;
            }
        }

        private void UpdateSummaries()
        {
            this.UpdateTotalsSummary(scheduleTable, parameterItems, ResultBorder, ResultText);
            this.UpdateTotalsSummary(mtoTable, materialParams, ResultBorderTwo, ResultTextTwo);
        }

        /// <summary>
        /// Builds the totals footer for one grid. For each totaled, visible parameter that has a
        /// column in the table, it sums the parsable cells of included rows. Parameters with no
        /// numeric cell are listed as non-numeric. The border is collapsed when there is nothing to
        /// show or anything throws.
        /// </summary>
        private void UpdateTotalsSummary(DataTable table, List<ParameterItem> items, Border border, TextBlock text)
        {
            SummaryContext context = new SummaryContext();
            context.Table = table;
            // The context is created before the null check because the column filter below reads
            // its table.
            if (border == null || text == null)
            {
                return;
            }
            try
            {
                List<string> names = (items ?? new List<ParameterItem>())
                    .Where(DelegateCache2.Instance.IsTotaledVisibleParameter)
                    .Select(DelegateCache2.Instance.ParameterName)
                    .Where(context.HasColumn)
                    .ToList();
                if (names.Count == 0 || context.Table == null)
                {
                    border.Visibility = Visibility.Collapsed;
                    return;
                }

                List<string> totals = new List<string>();
                List<string> nonNumeric = new List<string>();
                foreach (string name in names)
                {
                    ParameterNameComparer comparer = new ParameterNameComparer();
                    comparer.ColumnName = name;
                    string rawColumn = AddLinkPrefix(comparer.ColumnName);
                    bool hasRawColumn = context.Table.Columns.Contains(rawColumn);
                    double sum = 0d;
                    int count = 0;
                    int maxDecimals = 0;
                    foreach (DataRow row in context.Table.Rows)
                    {
                        // Rows are skipped only when the included column exists and holds false;
                        // null or DBNull counts as included.
                        if (context.Table.Columns.Contains(Strings.Biz()))
                        {
                            bool? included = row[Strings.Biz()] as bool?;
                            if (included == false)
                            {
                                continue;
                            }
                        }
                        string cellText = row[comparer.ColumnName] as string;
                        double value;
                        if (TryParseNumber(cellText, out value))
                        {
                            int decimals = CountDecimals(cellText);
                            if (decimals > maxDecimals)
                            {
                                maxDecimals = decimals;
                            }
                            // When a raw numeric column exists and its value is within half a unit
                            // of the last shown digit, the raw value is summed instead, so
                            // rounding in the displayed text does not build up. For example, cell
                            // "1.23" with raw 1.2345 differs by 0.0045, within 0.005, so 1.2345 is
                            // added.
                            if (hasRawColumn)
                            {
                                object raw = row[rawColumn];
                                if (raw != null && !(raw is DBNull))
                                {
                                    double rawValue = Convert.ToDouble(raw);
                                    if (Math.Abs(rawValue - value) <= RoundingTolerance(cellText))
                                    {
                                        value = rawValue;
                                    }
                                }
                            }
                            sum += value;
                            count++;
                        }
                    }

                    if (count == 0)
                    {
                        nonNumeric.Add(comparer.ColumnName);
                    }
                    else
                    {
                        // The total uses the most decimals seen in any summed cell, unless the
                        // parameter's format sets decimals of 0 or more.
                        int decimals = maxDecimals;
                        ParameterItem item = items.FirstOrDefault(comparer.MatchesName);
                        if (item != null && item.Format.Decimals >= 0)
                        {
                            decimals = item.Format.Decimals;
                        }
                        totals.Add(comparer.ColumnName + Strings.BJY() + sum.ToString(Strings.Rp() + decimals.ToString()) + Strings.gn() + count.ToString(Strings.zJ()) + Strings.bA());
                    }
                }

                // If no column gave a number, the footer names up to three non-numeric columns
                // instead of totals.
                if (totals.Count == 0)
                {
                    string nonNumericList = string.Join(Strings.Bz(), nonNumeric.Take(3));
                    text.Text = QUANOVIO.Shared.Lang.T(Strings.Bv() + nonNumericList + Strings.BJy(), Strings.Bv() + nonNumericList + Strings.BJZ());
                    border.Visibility = Visibility.Visible;
                    return;
                }

                // When some totals exist, up to two non-numeric columns are appended as a note.
                if (nonNumeric.Count > 0)
                {
                    string nonNumericList = string.Join(Strings.Bz(), nonNumeric.Take(2));
                    totals.Add(QUANOVIO.Shared.Lang.T(Strings.aG() + nonNumericList + Strings.BJz(), Strings.aG() + nonNumericList + Strings.BjA()));
                }

                text.Text = string.Join(Strings.Bja(), totals);
                border.Visibility = Visibility.Visible;
            }
            catch
            {
                border.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Parses cell text with invariant culture and NumberStyles.Any after trimming and removing
        /// one fixed substring. Placeholder or blank text fails. If a full parse fails, the part
        /// before the first space is tried. For example, "1,234.5 m" fails whole, then "1,234.5"
        /// parses as 1234.5.
        /// </summary>
        private static bool TryParseNumber(string text, out double value)
        {
            value = 0d;
            if (string.IsNullOrWhiteSpace(text) || text == Strings.SH())
            {
                return false;
            }

            CultureInfo culture = CultureInfo.InvariantCulture;
            NumberStyles styles = NumberStyles.Any;
            string cleaned = text.Trim().Replace(Strings.T(), Strings.p());
            if (double.TryParse(cleaned, styles, culture, out value))
            {
                return true;
            }

            int space = cleaned.IndexOf(' ');
            if (space > 0 && double.TryParse(cleaned.Substring(0, space), styles, culture, out value))
            {
                return true;
            }

            // Reset so callers never see a partial value from a failed TryParse.
            value = 0d;
            return false;
        }

        /// <summary>
        /// Counts digits directly after the first '.', stopping at the first non-digit; "3.140 m"
        /// gives 3, and text without a dot gives 0.
        /// </summary>
        private static int CountDecimals(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            int dot = text.IndexOf('.');
            if (dot < 0)
            {
                return 0;
            }
            int count = 0;
            for (int i = dot + 1; i < text.Length && char.IsDigit(text[i]); i++)
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Half of one unit in the last shown decimal place, plus 1e-9 to absorb floating-point
        /// error. For example, "2.5" gives 0.05 + 1e-9, and "7" gives 0.5 + 1e-9.
        /// </summary>
        private static double RoundingTolerance(string text)
        {
            return 0.5 * Math.Pow(10d, -CountDecimals(text)) + 1e-09;
        }

        /// <summary>
        /// Applies the field's saved alignment to text columns only: 2 is right, 1 is center, any
        /// other non-negative value is left. A negative value leaves the column unchanged.
        /// </summary>
        private void ApplyTextAlignment(DataGridColumn column, string key)
        {
            int alignment = GetAlignment(key);
            if (alignment < 0)
            {
                return;
            }

            DataGridTextColumn textColumn = column as DataGridTextColumn;
            if (textColumn == null)
            {
                return;
            }

            System.Windows.TextAlignment textAlignment;
            switch (alignment)
            {
                case 2:
                    textAlignment = System.Windows.TextAlignment.Right;
                    break;
                case 1:
                    textAlignment = System.Windows.TextAlignment.Center;
                    break;
                default:
                    textAlignment = System.Windows.TextAlignment.Left;
                    break;
            }

            // The display and editing styles get the same alignment so text does not jump when a
            // cell enters edit mode. Both replace any style already on the column.
            Style elementStyle = new Style(typeof(TextBlock));
            elementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, textAlignment));
            elementStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center));
            textColumn.ElementStyle = elementStyle;

            Style editingStyle = new Style(typeof(TextBox));
            editingStyle.Setters.Add(new Setter(TextBox.TextAlignmentProperty, textAlignment));
            textColumn.EditingElementStyle = editingStyle;
        }
    }
}
