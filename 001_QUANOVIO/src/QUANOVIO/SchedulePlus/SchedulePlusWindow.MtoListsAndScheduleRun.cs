/*
 * Drives two lists in a Revit schedule window: checked categories decide which parameter names are
 * offered, and checked parameter names become table columns. Rebuilding samples material-bearing
 * elements from each selected category, gathers material and element parameter names into a
 * sorted, case-insensitive set, and keeps earlier ticks by name. Running builds a DataTable from
 * issue element references in the host or in links, or from a category or element set chosen by
 * the export mode. It then binds the grid, keeps a copied snapshot and clears the dirty flag. Each
 * build reports how many rows loaded, came from links or failed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using QUANOVIO.IssueRecord.Models;
using QUANOVIO.IssueRecord.Utils;   // ElementIdHelper 用
using RevitDbDocument = Autodesk.Revit.DB.Document;
using RevitDbElement = Autodesk.Revit.DB.Element;
using RevitDbView = Autodesk.Revit.DB.View;
using Strings = global::Resources.Strings;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// Writes the checkbox state back to the bound item, with a null IsChecked counting as
        /// unchecked. It then refreshes the count and rebuilds the parameter list for the new
        /// selection.
        /// </summary>
        private void OnCategoryChecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox && checkBox.DataContext is CategoryItem item)
            {
                item.IsSelected = checkBox.IsChecked.GetValueOrDefault();
            }
            UpdateCategoryCount();
            RebuildParameters();
        }

        /// <summary>
        /// Only items in the list's current ItemsSource are ticked; a null source changes nothing,
        /// but counts and parameters are still refreshed.
        /// </summary>
        private void OnSelectAllCategories(object sender, RoutedEventArgs e)
        {
            IEnumerable<CategoryItem> items = ThirdListBox.ItemsSource?.Cast<CategoryItem>() ?? Enumerable.Empty<CategoryItem>();
            foreach (CategoryItem item in items)
            {
                item.IsSelected = true;
            }
            UpdateCategoryCount();
            RebuildParameters();
        }

        /// <summary>
        /// Parameters are rebuilt only if some item in mtoCategoryItems is still selected, which
        /// can happen for items outside the shown source. Otherwise the parameter list is emptied
        /// and its filter and count refreshed directly, skipping the Revit scan.
        /// </summary>
        private void OnDeselectAllCategories(object sender, RoutedEventArgs e)
        {
            IEnumerable<CategoryItem> items = ThirdListBox.ItemsSource?.Cast<CategoryItem>() ?? Enumerable.Empty<CategoryItem>();
            foreach (CategoryItem item in items)
            {
                item.IsSelected = false;
            }
            UpdateCategoryCount();
            if (mtoCategoryItems.Any(c => c.IsSelected))
            {
                RebuildParameters();
                return;
            }
            mtoParameterItems.Clear();
            ApplyParameterFilter();
            UpdateParameterCount();
        }

        /// <summary>
        /// Shows selected, separator, total; for example, 3 ticked of 12 categories gives "3", the
        /// separator, then "12".
        /// </summary>
        private void UpdateCategoryCount()
        {
            int selected = mtoCategoryItems.Count(c => c.IsSelected);
            SecondHintText.Text = $"{selected}{Strings.eP()}{mtoCategoryItems.Count}";
        }

        /// <summary>
        /// With no selected category it clears the parameter list and every dependent label.
        /// Otherwise it remembers the ticked names, clears categoryCounts and parameterSources, and
        /// gathers names from sampled materials and category elements. It then re-ticks new items
        /// whose names match an earlier tick. An exception goes to ShowError and leaves the
        /// previous list bound.
        /// </summary>
        private void RebuildParameters()
        {
            List<CategoryItem> selectedCategories = mtoCategoryItems.Where(c => c.IsSelected).ToList();
            if (!selectedCategories.Any())
            {
                mtoParameterItems.Clear();
                ApplyParameterFilter();
                UpdateParameterCount();
                UpdateCategorySelectionText();
                return;
            }
            try
            {
                Document doc = uiApplication.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    return;
                }
                // Ticks survive the rebuild by name, ignoring case, so a ticked "Mark" stays
                // ticked even if the new list spells it "MARK".
                var previouslySelected = new HashSet<string>(mtoParameterItems.Where(p => p.IsSelected).Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
                // SortedSet keeps names unique and alphabetical under a case-insensitive compare;
                // "Width" from a material and "width" from an element become one entry.
                var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                categoryCounts.Clear();
                parameterSources.Clear();
                var materialIds = new HashSet<ElementId>();
                View view;
                foreach (CategoryItem category in selectedCategories)
                {
                    // Names that don't map to a BuiltInCategory are skipped, both here and in the
                    // second pass below.
                    BuiltInCategory? builtInCategory = FindBuiltInCategory(doc, category.Name);
                    if (!builtInCategory.HasValue)
                    {
                        continue;
                    }
                    FilteredElementCollector collector = new FilteredElementCollector(doc).OfCategory(builtInCategory.Value).WhereElementIsNotElementType();
                    int withMaterials = 0;
                    int scanned = 0;
                    foreach (Element element in collector)
                    {
                        // Caps the work per category. Scanning stops after 800 elements have been
                        // examined or once 50 of them have yielded material ids, whichever comes
                        // first.
                        if (++scanned > 800)
                        {
                            break;
                        }
                        // Non-paint materials are tried first. Only when none are found is
                        // GetMaterialIds(true) tried, and an exception from it is swallowed so one
                        // element can't abort the scan.
                        ICollection<ElementId> ids = element.GetMaterialIds(false);
                        if (ids == null || ids.Count == 0)
                        {
                            try
                            {
                                ids = element.GetMaterialIds(true);
                            }
                            catch
                            {
                            }
                        }
                        if (ids == null || ids.Count == 0)
                        {
                            continue;
                        }
                        foreach (ElementId id in ids)
                        {
                            materialIds.Add(id);
                        }
                        if (++withMaterials >= 50)
                        {
                            break;
                        }
                    }
                }
                // Ids that don't resolve to a Material are skipped; because materialIds is a set,
                // a material shared by many elements is read once.
                foreach (ElementId id in materialIds)
                {
                    if (doc.GetElement(id) is Material material)
                    {
                        CollectMaterialParameters(material, names);
                    }
                }
                // The saved view is resolved only when the scope is a view; otherwise null is
                // passed to CollectCategoryElements.
                view = ScopeIsView ? ResolveSavedView(doc) : null;
                foreach (CategoryItem category in selectedCategories)
                {
                    BuiltInCategory? builtInCategory = FindBuiltInCategory(doc, category.Name);
                    if (builtInCategory.HasValue)
                    {
                        CollectCategoryElements(doc, builtInCategory.Value, view, names, 60);
                    }
                }
                // Each collected name can expand into several ParameterItems through
                // EnumerateParameterPlans; the list is replaced, not merged.
                mtoParameterItems = names.SelectMany(EnumerateParameterPlans).ToList();
                foreach (ParameterItem item in mtoParameterItems)
                {
                    item.IsSelected = previouslySelected.Contains(item.Name);
                }
                ApplyParameterFilter();
                UpdateParameterCount();
                UpdateCategorySelectionText();
                // The message is shown when no sampled element had materials, after the list has
                // already been refreshed from the element pass.
                if (materialIds.Count == 0)
                {
                    SetMessage(Lang.T(Strings.BIY(), Strings.BIy()));
                }
            }
            catch (Exception ex)
            {
                ShowError(Lang.T(Strings.BIZ(), Strings.BIz()), ex);
            }
        }

        /// <summary>
        /// The trimmed text toggles the title and the clear button in opposite ways: while the text
        /// is empty the title shows and the button is collapsed. A null Text falls back to
        /// Strings.p().
        /// </summary>
        private void OnParameterSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            string text = ThirdTextBox.Text?.Trim() ?? Strings.p();
            ThirdTitleText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;
            ThirdButton.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            ApplyParameterFilter();
        }

        /// <summary>
        /// Setting Text raises TextChanged, which reapplies the filter and toggles the title and
        /// button; focus then goes back to the box.
        /// </summary>
        private void OnClearSearch(object sender, RoutedEventArgs e)
        {
            ThirdTextBox.Text = Strings.p();
            ThirdTextBox.Focus();
        }

        /// <summary>
        /// A new matcher is built on every call. A non-empty trimmed filter binds a lazy Where over
        /// mtoParameterItems, and an empty one binds the full list. If ThirdTextBox is null, the
        /// fallback text is used as the filter.
        /// </summary>
        private void ApplyParameterFilter()
        {
            var matcher = new ParameterNameMatcher();
            matcher.Filter = ThirdTextBox?.Text?.Trim() ?? Strings.p();
            FourthListBox.ItemsSource = !string.IsNullOrEmpty(matcher.Filter)
                ? mtoParameterItems.Where(matcher.MatchesParameterName)
                : mtoParameterItems;
        }

        /// <summary>
        /// Mirrors the category handler: writes the tick back, then refreshes the parameter count
        /// and the category label.
        /// </summary>
        private void OnParameterChecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox && checkBox.DataContext is ParameterItem item)
            {
                item.IsSelected = checkBox.IsChecked.GetValueOrDefault();
            }
            UpdateParameterCount();
            UpdateCategorySelectionText();
        }

        /// <summary>
        /// Only items in the current, possibly filtered, view are ticked; hidden parameters keep
        /// their state, and the count still covers the whole list.
        /// </summary>
        private void OnSelectAllParameters(object sender, RoutedEventArgs e)
        {
            IEnumerable<ParameterItem> items = FourthListBox.ItemsSource?.Cast<ParameterItem>() ?? Enumerable.Empty<ParameterItem>();
            foreach (ParameterItem item in items)
            {
                item.IsSelected = true;
            }
            UpdateParameterCount();
            UpdateCategorySelectionText();
        }

        private void OnDeselectAllParameters(object sender, RoutedEventArgs e)
        {
            IEnumerable<ParameterItem> items = FourthListBox.ItemsSource?.Cast<ParameterItem>() ?? Enumerable.Empty<ParameterItem>();
            foreach (ParameterItem item in items)
            {
                item.IsSelected = false;
            }
            UpdateParameterCount();
            UpdateCategorySelectionText();
        }

        /// <summary>
        /// Counts over the full mtoParameterItems, not the filtered view; for example, 2 ticked of
        /// 40 gives "2", the separator, then "40".
        /// </summary>
        private void UpdateParameterCount()
        {
            ThirdLabelText.Text = mtoParameterItems.Count(p => p.IsSelected).ToString() + Strings.eP() + mtoParameterItems.Count.ToString();
        }

        /// <summary>
        /// The label may be null, so this returns early. Otherwise the text embeds the number of
        /// selected categories, and a different text is used when none is selected.
        /// </summary>
        private void UpdateCategorySelectionText()
        {
            if (FourthLabelText == null)
            {
                return;
            }
            int selected = mtoCategoryItems.Count(c => c.IsSelected);
            FourthLabelText.Text = selected != 0
                ? Lang.T($"{Strings.BiA()}{selected}{Strings.Bia()}", $"{Strings.BiB()}{selected}{Strings.Bev()}")
                : Lang.T(Strings.Bib(), Strings.BIx());
        }

        /// <summary>
        /// Column names come from parameterItems; with none, an info box is shown and the run
        /// stops. When initialized and idle, state is reloaded from the screen first, and a ticked
        /// copy-on-run box binds the grid with those names instead of building. Otherwise unsaved
        /// edits need a Yes before they are discarded. Issue elements then take priority over
        /// categories.
        /// </summary>
        private void OnRunClick(object sender, RoutedEventArgs e)
        {
            List<string> parameterNames = parameterItems.Select(p => p.Name).ToList();
            if (!parameterNames.Any())
            {
                Msg.Show(Lang.T(Strings.BiC(), Strings.Bic()), Lang.T(Strings.Cd(), Strings.CE()), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (isInitialized && !isBusy && !isApplying)
            {
                LoadFromScreen(false);
                if (CopyOnRunCheck != null && CopyOnRunCheck.IsChecked.GetValueOrDefault())
                {
                    BindGrid(false, parameterNames);
                    return;
                }
            }
            // Confirmation is asked only when idle; while busy or applying, the run goes on
            // without asking even if edits are unsaved.
            if (IsDirty && !isBusy && !isApplying
                && Msg.Show(Lang.T(Strings.BiD(), Strings.Bid()), Lang.T(Strings.ym(), Strings.BiE()), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            // Any non-null issueElements, even an empty list, takes this path instead of the
            // category selection.
            if (issueElements != null)
            {
                BuildSchedule(issueElements, parameterNames);
                return;
            }
            List<string> categoryNames = categoryItems.Where(c => c.IsSelected).Select(c => c.Name).ToList();
            if (!categoryNames.Any())
            {
                Msg.Notify(Lang.T(Strings.Bie(), Strings.BiF()), Lang.T(Strings.Cd(), Strings.CE()), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Hands the ticked category names to the name-based BuildSchedule overload.
            BuildSchedule(categoryNames, parameterNames);
        }

        /// <summary>
        /// Fills a new table with one row per resolvable issue reference. A null result or any
        /// exception while resolving or adding a row counts as failed, and the loop goes on. Rows
        /// from links get a prefix on their category name and are counted separately. The wait
        /// cursor is always cleared in finally.
        /// </summary>
        private void BuildSchedule(List<IssueElemRef> issues, List<string> parameterNames)
        {
            Document doc = uiApplication.ActiveUIDocument?.Document;
            if (doc == null)
            {
                return;
            }
            SetMessage(Lang.T(Strings.Bif(), Strings.BiG()));
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                scheduleTable = CreateResultTable(parameterNames);
                int loaded = 0;
                int linked = 0;
                int failed = 0;
                foreach (IssueElemRef issue in issues)
                {
                    try
                    {
                        Element element = ResolveElement(doc, issue, out long linkInstanceId, out bool isLinked, out string linkName);
                        if (element == null)
                        {
                            failed++;
                            continue;
                        }
                        // Elements without a category get a fixed fallback label.
                        string categoryName = element.Category?.Name ?? Lang.T(Strings.aNS(), Strings.aNs());
                        if (isLinked)
                        {
                            categoryName = Strings.Big() + categoryName;
                        }
                        AddElementRow(element, categoryName, linkInstanceId, isLinked, parameterNames, linkName);
                        loaded++;
                        if (isLinked)
                        {
                            linked++;
                        }
                    }
                    catch
                    {
                        failed++;
                    }
                }
                // DataTable.Copy keeps the loaded rows as a separate baseline next to
                // scheduleTable, which the grid is bound to.
                snapshotTable = scheduleTable.Copy();
                selectedIds.Clear();
                IsDirty = false;
                MainGrid.ItemsSource = scheduleTable.DefaultView;
                tabControl.SelectedIndex = 0;
                RefreshSchedule(scheduleTable);
                UpdateUnsavedMarker();
                ShowFilteredCount(loaded);
                if (linked > 0)
                {
                    NoticeBorder.Visibility = Visibility.Visible;
                    NoticeText.Text = Lang.T(
                        Strings.BiH() + linked.ToString(Strings.zJ()) + Strings.Tb(),
                        Strings.Bih() + linked.ToString(Strings.zJ()));
                }
                else
                {
                    NoticeBorder.Visibility = Visibility.Collapsed;
                }
                // Linked and failed parts are appended only when their counts are positive, and
                // Strings.p() stands in otherwise. For example, 10 loaded, 0 linked and 2 failed
                // gives the summary, Strings.p(), then the failed text.
                string summary = Lang.T(
                    Strings.BiI() + loaded.ToString(Strings.zJ()) + Strings.Bii(),
                    Strings.BiJ() + loaded.ToString(Strings.zJ()) + Strings.Bij());
                string linkedText = linked <= 0
                    ? Strings.p()
                    : Lang.T(
                        Strings.Baj() + linked.ToString(Strings.zJ()) + Strings.bA(),
                        Strings.BiK() + linked.ToString(Strings.zJ()) + Strings.bA());
                string failedText = failed <= 0
                    ? Strings.p()
                    : Lang.T(
                        Strings.Bik() + failed.ToString(Strings.zJ()) + Strings.Tb(),
                        Strings.om() + failed.ToString(Strings.zJ()) + Strings.BiL());
                SetMessage(summary + linkedText + failedText);
            }
            catch (Exception ex)
            {
                ShowError(Lang.T(Strings.Bil(), Strings.BiM()), ex);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Toggles four containers, dimming them to 0.45 opacity when disabled; controls that are
        /// null are skipped.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            double opacity = enabled ? 1d : 0.45;
            foreach (UIElement element in new UIElement[] { FilterBorder, FilterGrid, ListGrid, ListBorder })
            {
                if (element != null)
                {
                    element.IsEnabled = enabled;
                    element.Opacity = opacity;
                }
            }
        }

        /// <summary>
        /// The out values start as -1, false and Strings.p(), and they stay that way unless a
        /// linked element resolves. Unlinked references are looked up by Id in the host document.
        /// Linked ones need the link instance to exist and its document to be loaded, or null is
        /// returned. The link name is the document title without extension.
        /// </summary>
        private Element ResolveElement(Document doc, IssueElemRef issue, out long linkInstanceId, out bool isLinked, out string linkName)
        {
            linkInstanceId = -1L;
            isLinked = false;
            linkName = Strings.p();
            if (issue == null)
            {
                return null;
            }
            if (!issue.IsLinked)
            {
                return doc.GetElement(ElementIdHelper.Create(issue.Id));
            }
            RevitLinkInstance linkInstance = doc.GetElement(ElementIdHelper.Create(issue.LinkInstId)) as RevitLinkInstance;
            Document linkDoc = linkInstance?.GetLinkDocument();
            if (linkDoc == null)
            {
                return null;
            }
            Element element = linkDoc.GetElement(ElementIdHelper.Create(issue.Id));
            if (element == null)
            {
                return null;
            }
            linkInstanceId = issue.LinkInstId;
            isLinked = true;
            linkName = Path.GetFileNameWithoutExtension(linkDoc.Title);
            return element;
        }

        /// <summary>
        /// Keeps the first occurrence of each reference, keyed by linked flag, link instance id and
        /// element id with a separator between them. Order is preserved and nulls are skipped. For
        /// example, two unlinked references with the same LinkInstId and Id 42 produce one entry.
        /// </summary>
        private static List<IssueElemRef> DistinctIssues(IEnumerable<IssueElemRef> issues)
        {
            var seen = new HashSet<string>();
            var result = new List<IssueElemRef>();
            foreach (IssueElemRef issue in issues)
            {
                if (issue == null)
                {
                    continue;
                }
                string key = $"{(issue.IsLinked ? 1 : 0)}{Strings.gS()}{issue.LinkInstId}{Strings.gS()}{issue.Id}";
                if (seen.Add(key))
                {
                    result.Add(issue);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the table from parameterNames for the mode in profileCache. An ItemsApplier holds
        /// the window and the names, and its ReloadItems is stored in pendingAction. DefaultLegacy
        /// loads rooms, Hidden loads MEP spaces, HiddenLegacy adds a single project information
        /// row, and Pinned adds a row for each link instance that AddElementRow accepts. Any other
        /// mode leaves the table empty.
        /// </summary>
        private void GetMatchingViewNames(List<string> parameterNames)
        {
            var applier = new ItemsApplier();
            applier.Window = this;
            applier.Items = parameterNames;
            try
            {
                Document doc = uiApplication.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    return;
                }
                SetMessage(Lang.T(Strings.Bim(), Strings.BiN()));
                Mouse.OverrideCursor = Cursors.Wait;
                scheduleTable = CreateResultTable(applier.Items);
                int count = 0;
                int linked = 0;
                // The phase gate is rebuilt before any category is processed, because
                // ProcessCategory checks each element against it.
                RebuildPhaseGate(doc);
                filterSuspended = false;
                pendingAction = applier.ReloadItems;
                scheduleNames = new List<string>();
                string label;
                switch (profileCache)
                {
                    case ExportMode2.DefaultLegacy:
                        label = Lang.T(Strings.Oc(), Strings.Bin());
                        count += ProcessCategory(doc, BuiltInCategory.OST_Rooms, label, applier.Items, ref linked);
                        break;
                    case ExportMode2.Hidden:
                        label = Lang.T(Strings.BiO(), Strings.Bio());
                        count += ProcessCategory(doc, BuiltInCategory.OST_MEPSpaces, label, applier.Items, ref linked);
                        break;
                    case ExportMode2.HiddenLegacy:
                        AddElementRow(doc.ProjectInformation, Lang.T(Strings.BiP(), Strings.Bip()), -1L, false, applier.Items, Strings.p());
                        // This branch reports a count of 1 without checking AddElementRow's
                        // result.
                        count = 1;
                        break;
                    case ExportMode2.Pinned:
                        foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
                        {
                            if (AddElementRow(link, Lang.T(Strings.BiQ(), Strings.Biq()), -1L, false, applier.Items, Strings.p()))
                            {
                                count++;
                            }
                        }
                        break;
                }
                snapshotTable = scheduleTable.Copy();
                selectedIds.Clear();
                IsDirty = false;
                MainGrid.ItemsSource = scheduleTable.DefaultView;
                tabControl.SelectedIndex = 0;
                RefreshSchedule(scheduleTable);
                UpdateUnsavedMarker();
                // The displayed count includes linked rows, while the status message below reports
                // only the host count.
                ShowFilteredCount(count + linked);
                SetModeBadge(ScopeIsView);
                UpdatePhaseBadge();
                ResetHeaderHeights();
                UpdateSummaries();
                if (linked > 0)
                {
                    NoticeBorder.Visibility = Visibility.Visible;
                    NoticeText.Text = Lang.T(
                        Strings.BiH() + linked.ToString(Strings.zJ()) + Strings.Tb(),
                        Strings.Bih() + linked.ToString(Strings.zJ()));
                }
                else
                {
                    NoticeBorder.Visibility = Visibility.Collapsed;
                }
                // The cursor is reset by hand on both the success and the error path, since there
                // is no finally block here.
                Mouse.OverrideCursor = null;
                SetMessage(Lang.T(
                    Strings.afU() + count.ToString(Strings.zJ()) + Strings.BiR(),
                    Strings.afU() + count.ToString(Strings.zJ()) + Strings.Bir()) + BuildStatusSummary());
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                ShowError(Lang.T(Strings.BiS(), Strings.Bis()), ex);
            }
        }

        /// <summary>
        /// Adds rows for elements of one category that pass the phase gate, read from the saved
        /// view in view scope or from the whole document otherwise. It returns only the host count;
        /// rows from links are added to linkedCount through the ref argument. For example, 5 host
        /// rooms and 3 linked rooms return 5 and raise linkedCount by 3.
        /// </summary>
        private int ProcessCategory(Document doc, BuiltInCategory category, string label, List<string> parameterNames, ref int linkedCount)
        {
            int count = 0;
            View view = ScopeIsView ? ResolveSavedView(doc) : null;
            FilteredElementCollector collector = view != null
                ? new FilteredElementCollector(doc, view.Id).OfCategory(category).WhereElementIsNotElementType()
                : new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType();
            foreach (Element element in collector.ToElements())
            {
                if (PassesPhaseGate(element) && AddElementRow(element, label, -1L, false, parameterNames, Strings.p()))
                {
                    count++;
                }
            }
            // For each loaded link, the phase gate is remapped for the link document and its
            // closed worksets are recorded. Its elements then pass through FilterByPhase, and
            // accepted rows carry the host instance id and a prefixed label.
            if (IncludeLinks)
            {
                foreach (LinkedDocRef link in LinkTree.Collect(doc, view))
                {
                    Document linkDoc = link.Document;
                    if (linkDoc == null)
                    {
                        continue;
                    }
                    PhaseGate gate = GetRemappedGate(linkDoc);
                    RecordClosedWorksets(linkDoc, link.Name);
                    long hostInstanceId = ToLong(link.HostInstanceId);
                    string linkName = link.Name;
                    // With a view, the view's outline is mapped through the link transform and
                    // used as a bounding-box filter. Without a view the outline is null, and every
                    // element of the category in the link is considered.
                    Outline outline = view != null ? ComputeViewOutline(view, link.Transform) : null;
                    FilteredElementCollector linkCollector = new FilteredElementCollector(linkDoc).OfCategory(category).WhereElementIsNotElementType();
                    if (outline != null)
                    {
                        linkCollector = linkCollector.WherePasses(new BoundingBoxIntersectsFilter(outline));
                    }
                    foreach (Element element in FilterByPhase(gate, linkCollector.ToElements(), linkName))
                    {
                        if (AddElementRow(element, Strings.Big() + label, hostInstanceId, true, parameterNames, linkName))
                        {
                            linkedCount++;
                        }
                    }
                }
            }
            return count;
        }
    }
}
