/*
 * Lets the user pick categories or a fixed scope, reads parameter names from sample elements in
 * the active document and optionally its linked documents, and turns those names into a two-list
 * field picker. Available fields are held in selectedParameters and shown in SourceListBox, while
 * chosen fields are held in parameterItems and shown in TargetListBox. The add, remove and move
 * handlers shift items between or within those two lists, then rebind the list boxes and rewrite
 * the count texts. Each scan first clears the shared categoryCounts and parameterSources maps,
 * fills them while harvesting names, and ends in BuildParameterList, which replaces the available
 * list wholesale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using QUANOVIO.CopyParameter.Services;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// Filters categoryItems by a case-insensitive substring of the trimmed FilterTextBox text,
        /// and shows every item when the text is empty or the box is missing; the result goes
        /// through DistinctIssues before binding.
        /// </summary>
        private void RefreshCategoryList()
        {
            string filter = FilterTextBox?.Text?.Trim() ?? string.Empty;
            // The cast gives both branches of the conditional one common type.
            var source = string.IsNullOrEmpty(filter)
                ? (IEnumerable<CategoryItem>)categoryItems
                : categoryItems.Where(c => c.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            ItemListBox.ItemsSource = DistinctIssues(source);
        }

        /// <summary>
        /// Only an explicit checked state counts as selected, so an indeterminate box clears the
        /// item; every tick runs a full rescan.
        /// </summary>
        private void OnCategoryCheckChanged(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.CheckBox cb && cb.DataContext is CategoryItem cat)
                cat.IsSelected = cb.IsChecked == true;
            UpdateCounts();
            ScanElements();
        }

        /// <summary>
        /// Only the items bound to ItemListBox are ticked, so an active filter limits the selection
        /// to the matching categories.
        /// </summary>
        private void OnSelectAllCategoriesClick(object sender, RoutedEventArgs e)
        {
            foreach (var cat in ItemListBox.ItemsSource?.Cast<CategoryItem>() ?? Enumerable.Empty<CategoryItem>())
                cat.IsSelected = true;
            UpdateCounts();
            ScanElements();
        }

        /// <summary>
        /// Only the visible items are unticked, so categories hidden by the filter can stay
        /// selected; the check over the whole categoryItems rescans in that case, and otherwise
        /// empties the available list without scanning while leaving chosen fields in place.
        /// </summary>
        private void OnClearAllCategoriesClick(object sender, RoutedEventArgs e)
        {
            foreach (var cat in ItemListBox.ItemsSource?.Cast<CategoryItem>() ?? Enumerable.Empty<CategoryItem>())
                cat.IsSelected = false;
            UpdateCounts();
            if (categoryItems.Any(c => c.IsSelected))
            {
                ScanElements();
                return;
            }
            selectedParameters.Clear();
            RefreshAvailableParameters();
            RefreshSelectedParameters();
            UpdateSelectedCount();
        }

        private void UpdateCounts()
        {
            // For example, 3 of 40 categories ticked shows "3/40".
            int selected = categoryItems.Count(c => c.IsSelected);
            FilterHintText.Text = $"{selected}/{categoryItems.Count}";
        }

        /// <summary>
        /// In any mode other than Default the work goes to ScanScope. In Default mode, having no
        /// ticked category empties the available list; otherwise up to 100 instances per category
        /// are read in the host document, plus up to 50 per category in each linked document when
        /// IncludeLinks is set.
        /// </summary>
        private void ScanElements()
        {
            if (profileCache != ExportMode2.Default)
            {
                ScanScope();
                return;
            }
            var selected = categoryItems.Where(c => c.IsSelected).ToList();
            if (!selected.Any())
            {
                selectedParameters.Clear();
                RefreshAvailableParameters();
                RefreshSelectedParameters();
                UpdateSelectedCount();
                UpdateSummary();
                return;
            }
            try
            {
                var doc = uiApplication.ActiveUIDocument?.Document;
                if (doc == null)
                    return;

                var seenNames = new HashSet<string>(parameterItems.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
                // The case-insensitive SortedSet keeps the first spelling of names that differ
                // only in case and enumerates them alphabetically.
                var harvestedNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                // Clearing these maps here makes the kind bits and tags describe only this scan.
                categoryCounts.Clear();
                parameterSources.Clear();

                // With ScopeIsView the host collectors are limited to the saved view; null means
                // the whole document, and linked documents are never view-limited.
                View currentView = ScopeIsView
                        ? ResolveSavedView(doc)
                        : null;
                foreach (var cat in selected)
                {
                    var builtInCat = FindBuiltInCategory(doc, cat.Name);

                    // Category names that FindBuiltInCategory cannot resolve are skipped without a
                    // message.
                    if (builtInCat.HasValue)
                    {
                        CollectCategoryElements(doc, builtInCat.Value, currentView, harvestedNames, 100);
                        if (IncludeLinks)
                        {
                            CollectLinkedCategoryElements(doc, builtInCat.Value, harvestedNames, 50);
                        }
                    }
                }

                BuildParameterList(harvestedNames, seenNames);

                // The same resolution is repeated so that only resolvable categories reach
                // AddCellValues.
                var effective = selected
                    .Select(c => FindBuiltInCategory(doc, c.Name))
                    .Where(c => c.HasValue)
                    .Select(c => c.Value)
                    .ToList();
                AddCellValues(effective);
            }
            catch (Exception ex)
            {
                // Any failure during collection is shown to the user rather than escaping the
                // event handler.
                ShowError(Lang.T("Failed to load design fields", "设计字段加载失败"), ex);
            }
        }

        /// <summary>
        /// Does nothing when the handler, the event or the category list is missing or empty;
        /// Categories must be set before the event is raised, because the queued work reads them
        /// later.
        /// </summary>
        private void AddCellValues(List<BuiltInCategory> effective)
        {
            if (schedulableFieldsHandler == null || schedulableFieldsEvent == null || effective == null || effective.Count == 0)
                return;
            schedulableFieldsHandler.Categories = effective;
            SafeEvent.RaiseQueued(schedulableFieldsEvent);
        }

        /// <summary>
        /// Merges extra names into the available list, skipping blanks and names already available
        /// or chosen, matched case-insensitively against both the stored name and its ParamKey.Bare
        /// form. Example: with "Area" available, the input ["Area", "area", "Height"] adds only
        /// "Height".
        /// </summary>
        private void AddParameterNames(List<string> harvestedNames)
        {
            if (harvestedNames == null || harvestedNames.Count == 0)
                return;

            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var param in selectedParameters.Concat(parameterItems))
            {
                if (string.IsNullOrEmpty(param?.Name)) continue;
                seenNames.Add(param.Name);
                seenNames.Add(ParamKey.Bare(param.Name));
            }
            // added counts new available fields; addedRule counts only those that were also new to
            // categoryNameSet, and only addedRule drives the message.
            int added = 0, addedRule = 0;
            foreach (var name in harvestedNames)
            {
                if (string.IsNullOrWhiteSpace(name) || seenNames.Contains(name)) continue;
                selectedParameters.Add(new ParameterItem { Name = name, Kind = SchedulableFieldService.KindOf(name) });
                seenNames.Add(name);
                added++;
                if (categoryNameSet.Add(name)) addedRule++;
            }
            // With nothing added, the list is neither re-sorted nor rebound.
            if (added == 0) return;
            selectedParameters = selectedParameters.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            RefreshAvailableParameters();
            UpdateSelectedCount();

            if (addedRule > 0)
            {
                string msg = $"{addedRule} fields updated from internal!";
                SetMessage(Lang.T(
                    msg,
                    $"已添加 {addedRule} 个属性至【公式计算】源字段!"));
            }
        }

        /// <summary>
        /// Ignored until isSnapshotTaken is set. Combo indexes 1 to 5 map to the listed modes, and
        /// 0 or any other index, including -1 for no selection, maps to Default; the matching scan
        /// path then runs and the chosen item's text is echoed as the message in both languages.
        /// </summary>
        private void OnScopeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!isSnapshotTaken || CopyComboBox == null) return;
            switch (CopyComboBox.SelectedIndex)
            {
                case 1: profileCache = ExportMode2.DefaultLegacy; break;
                case 2: profileCache = ExportMode2.Hidden; break;
                case 3: profileCache = ExportMode2.HiddenLegacy; break;
                case 4: profileCache = ExportMode2.Pinned; break;
                case 5: profileCache = ExportMode2.PinnedLegacy; break;
                default: profileCache = ExportMode2.Default; break;
            }
            if (profileCache == ExportMode2.Default)
                ScanElements();
            else ScanScope();
            SetMessage(Lang.T(
                $"{(CopyComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content}",
                $"{(CopyComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content}"));
        }

        /// <summary>
        /// Each label is read on its own inside the try, so one label that throws or is blank is
        /// skipped without stopping the rest; kept labels are recorded as BuiltIn.
        /// </summary>
        private void CollectBuiltInParameters(SortedSet<string> names, BuiltInParameter[] builtIns)
        {
            foreach (var bip in builtIns)
            {
                try
                {
                    string label = LabelUtils.GetLabelFor(bip);
                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        names.Add(label);
                        RecordParameterKind(label, ParamKind.BuiltIn);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Fills harvestedNames from a fixed source chosen by profileCache, then builds the
        /// available list and reports how many names were found. Default has no case here, so it
        /// reaches BuildParameterList with an empty set.
        /// </summary>
        private void ScanScope()
        {
            try
            {
                var doc = uiApplication.ActiveUIDocument?.Document;
                if (doc == null)
                    return;
                var seenNames = new HashSet<string>(parameterItems.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
                var harvestedNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                categoryCounts.Clear();
                parameterSources.Clear();

                switch (profileCache)
                {
                    case ExportMode2.DefaultLegacy:
                        // Rooms use larger sample bounds than category scans: 200 in the host and
                        // 100 per linked document.
                        CollectCategoryElements(doc, BuiltInCategory.OST_Rooms, null, harvestedNames, 200);
                        if (IncludeLinks)
                        {
                            CollectLinkedCategoryElements(doc, BuiltInCategory.OST_Rooms, harvestedNames, 100);
                        }
                        CollectBuiltInParameters(harvestedNames, sortParameters);
                        break;
                    case ExportMode2.Hidden:
                        CollectCategoryElements(doc, BuiltInCategory.OST_MEPSpaces, null, harvestedNames, 200);
                        if (IncludeLinks)
                        {
                            CollectLinkedCategoryElements(doc, BuiltInCategory.OST_MEPSpaces, harvestedNames, 100);
                        }
                        CollectBuiltInParameters(harvestedNames, displayParameters);
                        break;
                    case ExportMode2.HiddenLegacy:
                        if (doc.ProjectInformation != null)
                            CollectElementParameters(doc.ProjectInformation, harvestedNames);
                        break;
                    case ExportMode2.PinnedLegacy:
                        // The plan names are recorded as User kind without reading any element.
                        if (copyLinkResult != null)
                        {
                            foreach (ParamPlan plan in copyLinkResult.Plans)
                            {
                                harvestedNames.Add(plan.Name);
                                RecordParameterKind(plan.Name, ParamKind.User);
                            }
                        }
                        break;
                    case ExportMode2.Pinned:
                        // These two fixed entries go into the sorted set like any other name, so
                        // they are ordered with the link parameters rather than placed first.
                        harvestedNames.Add("[Type] 族与类型");
                        harvestedNames.Add("[Instance] 图元参数");
                        var em = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance));
                        foreach (RevitLinkInstance link in em)
                        {
                            CollectElementParameters(link, harvestedNames);
                            // The type element may not resolve, so only a found type is read.
                            var typ = doc.GetElement(link.GetTypeId());
                            if (typ != null)
                            {
                                CollectElementParameters(typ, harvestedNames);
                            }
                        }
                        break;
                }
                BuildParameterList(harvestedNames, seenNames);
                SetMessage(Lang.T(
                $"{harvestedNames.Count} fields loaded!",
                $"已加载 {harvestedNames.Count} 个属性!"));
            }
            catch (Exception ex) { ShowError(Lang.T("Failed to load design fields", "设计字段加载失败"), ex); }
        }

        /// <summary>
        /// Expands each harvested name through EnumerateParameterPlans, drops results whose name is
        /// already chosen (case-insensitive), and inserts a "(none)" entry at the front unless it
        /// is already chosen. The available list is replaced, not merged, so earlier available
        /// items that were not harvested again disappear; seenNames does not take part in the
        /// filtering.
        /// </summary>
        private void BuildParameterList(SortedSet<string> harvestedNames, HashSet<string> seenNames)
        {
            var chosenNames = new HashSet<string>(parameterItems.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            var items = new List<ParameterItem>();
            foreach (var name in harvestedNames)
            {
                foreach (var param in EnumerateParameterPlans(name))
                {
                    if (!chosenNames.Contains(param.Name))
                        items.Add(param);
                }
            }

            if (!chosenNames.Contains("(none)"))
            {
                items.Insert(0, new ParameterItem { Name = "(none)" });
            }

            selectedParameters = items;
            RefreshAvailableParameters();
            RefreshSelectedParameters();
            UpdateSelectedCount();
            UpdateSummary();
        }

        /// <summary>
        /// Reads only element instances, stopping once bound elements have been read; since the
        /// check follows the increment, a bound of 0 or less still reads one element.
        /// </summary>
        private void CollectCategoryElements(Document doc, BuiltInCategory cat, View currentView, SortedSet<string> names, int bound)
        {
            var collector = currentView != null
                ? new FilteredElementCollector(doc, currentView.Id).OfCategory(cat).WhereElementIsNotElementType()
                : new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType();
            int nel = 0;
            foreach (Element inst in collector)
            {
                CollectElementParameters(inst, names);
                if (++nel >= bound) break;
            }
        }

        /// <summary>
        /// Each linked document that LinkTree.Collect returns with a non-null Document gets its own
        /// bound, and the whole document is read.
        /// </summary>
        private void CollectLinkedCategoryElements(Document doc, BuiltInCategory cat, SortedSet<string> names, int bound)
        {
            foreach (LinkedDocRef entry in LinkTree.Collect(doc, null))
            {
                Document d = entry.Document;
                if (d == null) continue;
                CollectCategoryElements(d, cat, null, names, bound);
            }
        }

        /// <summary>
        /// Keeps, for user parameters only, a map from each label to its tags and their group
        /// labels; the first group stored for a tag is kept, and any exception is swallowed so one
        /// parameter cannot stop the harvest.
        /// </summary>
        private void RecordParameterTag(string label, Parameter p)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(label) || ParamKey.KindOf(p) != ParamKind.User) return;
                string tag = ParamKey.TagOf(p);
                if (tag == null) return;

                if (!parameterSources.TryGetValue(label, out var groupsByKey))
                    parameterSources[label] = groupsByKey = new Dictionary<string, string>(StringComparer.Ordinal);
                if (!groupsByKey.ContainsKey(tag)) groupsByKey[tag] = ParamKey.GroupLabel(p);
            }
            catch { }
        }

        /// <summary>
        /// BuiltIn sets bit 1 and every other kind except Other sets bit 2, OR-ed into earlier
        /// values: a name seen first as BuiltIn (1) and later as User ends as 3.
        /// </summary>
        private void RecordParameterKind(string label, ParamKind kind)
        {
            if (string.IsNullOrWhiteSpace(label) || kind == ParamKind.Other) return;
            int bit = kind == ParamKind.BuiltIn ? 1 : 2;
            categoryCounts[label] = categoryCounts.TryGetValue(label, out int sofar) ? sofar | bit : bit;
        }

        /// <summary>
        /// Returns 0 for names never recorded by RecordParameterKind.
        /// </summary>
        private int GetParameterKindFlags(string label) => categoryCounts.TryGetValue(label, out int m) ? m : 0;

        private void CollectElementParameters(Element inst, SortedSet<string> names)
        {
            foreach (Parameter p in inst.Parameters)
            {
                string label = null;
                // Reading a definition name can throw; such parameters are skipped and the rest
                // are still read.
                try { label = p?.Definition?.Name; } catch { }
                if (!string.IsNullOrWhiteSpace(label))
                {
                    names.Add(label);
                    RecordParameterKind(label, ParamKey.KindOf(p));
                    RecordParameterTag(label, p);
                }
            }
        }

        private void CollectMaterialParameters(Material mat, SortedSet<string> names)
        {
            foreach (Parameter p in mat.Parameters)
            {
                string label = null;
                try { label = p?.Definition?.Name; } catch { }
                if (!string.IsNullOrWhiteSpace(label))
                {
                    // The prefix has no space, so "Cost" becomes "[Material]Cost" and stays apart
                    // from an element parameter with the same name; kind and tag are stored under
                    // the prefixed name.
                    string labelx = "[Material]" + label;
                    names.Add(labelx);
                    RecordParameterKind(labelx, ParamKey.KindOf(p));
                    RecordParameterTag(labelx, p);
                }
            }
        }

        private void OnParameterSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string filter = FooterTextBox.Text?.Trim() ?? string.Empty;

            // An empty trimmed text shows the hint label and hides the clear button; any text does
            // the opposite.
            FooterLabelText.Visibility = string.IsNullOrEmpty(filter) ? Visibility.Visible : Visibility.Collapsed;
            FooterButton.Visibility = string.IsNullOrEmpty(filter) ? Visibility.Collapsed : Visibility.Visible;
            RefreshAvailableParameters();
        }

        private void OnClearParameterSearchClick(object sender, RoutedEventArgs e)
        {
            // Clearing the text leaves the actual refiltering to the search-changed handler; focus
            // goes back to the box.
            FooterTextBox.Text = string.Empty;
            FooterTextBox.Focus();
        }

        private void RefreshAvailableParameters()
        {
            if (SourceListBox == null)
                return;
            string filter = FooterTextBox?.Text?.Trim() ?? string.Empty;
            // Resetting ItemsSource to null forces a rebind even when the same list instance is
            // assigned again after being changed in place; the filtered branch is a lazy Where
            // over selectedParameters.
            SourceListBox.ItemsSource = null;
            SourceListBox.ItemsSource = string.IsNullOrEmpty(filter)
                ? (IEnumerable<ParameterItem>)selectedParameters
                : selectedParameters.Where(p =>
                    p.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        void RefreshSelectedParameters()
        {
            if (TargetListBox == null) return;
            // The null reset is needed because parameterItems is changed in place and then
            // assigned again as the same instance.
            TargetListBox.ItemsSource = null;
            TargetListBox.ItemsSource = parameterItems;
        }

        private void OnAddSelectedClick(object sender, RoutedEventArgs e)
        {
            // The selection is copied first so it stays fixed while the lists change; moved items
            // go to the end of the chosen list in selection order.
            var toAdd = SourceListBox.SelectedItems.Cast<ParameterItem>().ToList();
            if (!toAdd.Any())
                return;

            foreach (var p in toAdd)
            {
                selectedParameters.Remove(p);
                parameterItems.Add(p);
            }

            RefreshAvailableParameters();
            RefreshSelectedParameters();
            UpdateSelectedCount();
            UpdateSummary();
        }

        private void OnAddAllClick(object sender, RoutedEventArgs e)
        {
            // Every available item, including "(none)" and items hidden by the search filter,
            // moves in its current order.
            foreach (var p in selectedParameters)
                parameterItems.Add(p);
            selectedParameters.Clear();
            RefreshAvailableParameters();
            RefreshSelectedParameters();
            UpdateSelectedCount();
            UpdateSummary();
        }

        private void OnRemoveSelectedClick(object sender, RoutedEventArgs e)
        {
            var toRemove = TargetListBox.SelectedItems.Cast<ParameterItem>().ToList();
            if (!toRemove.Any()) return;

            foreach (var p in toRemove)
            {
                parameterItems.Remove(p);
                selectedParameters.Add(p);
            }
            // Items returned to the available list are sorted again so it stays alphabetical,
            // case-insensitive.
            selectedParameters.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            RefreshAvailableParameters();
            RefreshSelectedParameters();
            UpdateSelectedCount();
            UpdateSummary();
        }

        private void OnRemoveAllClick(object sender, RoutedEventArgs e)
        {
            foreach (var p in parameterItems) selectedParameters.Add(p);
            parameterItems.Clear();
            selectedParameters.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            RefreshAvailableParameters();
            RefreshSelectedParameters();
            UpdateSelectedCount();
            UpdateSummary();
        }

        private void OnMoveUpClick(object sender, RoutedEventArgs e)
        {
            var selected = TargetListBox.SelectedItems.Cast<ParameterItem>().ToList();

            // A single top-down pass swaps each selected item with an unselected item above it, so
            // a selected block moves up one place as a unit and a block already at the top stays.
            // Example: [A, B, C] with B and C selected gives [B, A, C], then [B, C, A].
            for (int i = 1; i < parameterItems.Count; i++)
            {
                if (selected.Contains(parameterItems[i]) && !selected.Contains(parameterItems[i - 1]))
                {
                    var tmp = parameterItems[i];
                    parameterItems[i] = parameterItems[i - 1];
                    parameterItems[i - 1] = tmp;
                }
            }
            RefreshSelectedParameters();

            // Rebinding drops the list box selection, so the moved items are selected again.
            foreach (var item in selected)
                TargetListBox.SelectedItems.Add(item);
        }

        private void OnMoveDownClick(object sender, RoutedEventArgs e)
        {
            var selected = TargetListBox.SelectedItems.Cast<ParameterItem>().ToList();

            // Mirrors the upward move with a bottom-up pass, so a selected block moves down one
            // place and a block already at the bottom stays.
            for (int i = parameterItems.Count - 2; i >= 0; i--)
            {
                if (selected.Contains(parameterItems[i]) && !selected.Contains(parameterItems[i + 1]))
                {
                    var tmp = parameterItems[i];
                    parameterItems[i] = parameterItems[i + 1];
                    parameterItems[i + 1] = tmp;
                }
            }
            RefreshSelectedParameters();

            foreach (var item in selected)
                TargetListBox.SelectedItems.Add(item);
        }

        private void OnAvailableDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The event args are passed as null; the button handlers do not read them.
            OnAddSelectedClick(sender, null);
        }

        private void OnSelectedDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OnRemoveSelectedClick(sender, null);
        }

        private void UpdateSelectedCount()
        {
            int count = parameterItems.Count;
            // Shows "(empty)" for zero; otherwise the count, followed by "fields" in the English
            // text.
            ListTitleText.Text = count != 0
                ? Lang.T($"{count} fields", $"{count}")
                : "(empty)";
        }

        private void UpdateSummary()
        {
            if (MoveLabelText == null)
                return;
            int selected = categoryItems.Count(c => c.IsSelected);
            int fields = parameterItems.Count;
            // The field count is shown only when it is nonzero, and the category count only when
            // at least one category is ticked.
            MoveLabelText.Text = selected != 0
                ? (fields != 0
                    ? Lang.T($"{selected} categories {fields} fields", $"{selected}个类别 {fields} 个字段")
                    : Lang.T($"{selected} categories", $"{selected}个类别"))
                : Lang.T("No categories selected", "未选择类别");
        }

        /// <summary>
        /// Same hint and clear-button toggling as the parameter search, applied to the second
        /// category list.
        /// </summary>
        private void OnCategorySearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string filter = SecondTextBox.Text?.Trim() ?? string.Empty;
            SecondCountText.Visibility = string.IsNullOrEmpty(filter) ? Visibility.Visible : Visibility.Collapsed;
            SecondButton.Visibility = string.IsNullOrEmpty(filter) ? Visibility.Collapsed : Visibility.Visible;
            RefreshFilteredCategories();
        }

        private void OnClearCategorySearchClick(object sender, RoutedEventArgs e)
        {
            SecondTextBox.Text = string.Empty;
            SecondTextBox.Focus();
        }

        /// <summary>
        /// Same filtering as RefreshCategoryList, but over mtoCategoryItems and bound to
        /// ThirdListBox.
        /// </summary>
        private void RefreshFilteredCategories()
        {
            string filter = SecondTextBox?.Text?.Trim() ?? string.Empty;
            var source = string.IsNullOrEmpty(filter)
                ? (IEnumerable<CategoryItem>)mtoCategoryItems
                : mtoCategoryItems.Where(c => c.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
            ThirdListBox.ItemsSource = DistinctIssues(source);
        }
    }
}
