/*
 * Adds keyboard type-ahead to TreeView, ListBox and DataGrid hosts. Attach registers a
 * PreviewTextInput handler that also receives events already marked handled. Each typed character
 * goes into one shared static buffer, which resets after a one-second pause or when input moves to
 * another host. The handler skips editors, finds the nearest host by walking visual and then
 * logical parents, and calls Search. Search tries a starts-with match, then a contains match,
 * scanning circularly from the current item. Item text comes from a tree header, a grid column
 * path, a text or display member path, a property guessed from rendered rows, or reflection over
 * preferred string properties; per-type and per-control caches keep that reflection from
 * repeating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// TreeView/ListBox/DataGrid 에서 키보드로 입력한 문자열로 시작하는(없으면 포함하는) 항목을 찾아 선택한다.
    /// 같은 문자를 반복 입력하면 그 문자로 찾는 다음 항목으로 이동한다.
    /// 입력창/편집 가능한 콤보박스에서 편집 중일 때는 동작하지 않는다.
    /// </summary>
    public static class TypeAhead
    {
        /// <summary>
        /// After a pause longer than this, the next keystroke starts a new search string instead of
        /// extending the buffer.
        /// </summary>
        private const int ResetMilliseconds = 1000;

        // 항목의 검색 텍스트로 먼저 찾아볼 속성 이름(앞쪽일수록 우선)
        private static readonly string[] PreferredPropertyNames = new[]
        {
            Resources.Strings.blw(), Resources.Strings.BQ(), Resources.Strings.blX(), Resources.Strings.rU(),
            Resources.Strings.SK(), Resources.Strings.VC(), Resources.Strings.aEd(), Resources.Strings.blx(),
            Resources.Strings.blY(), Resources.Strings.bly(), Resources.Strings.BSD(), Resources.Strings.bIl()
        };

        // 형식별 검색 텍스트 속성 캐시
        private static readonly Dictionary<Type, PropertyInfo> propertyCache = new Dictionary<Type, PropertyInfo>();
        // 현재 입력 중인 문자열
        private static string buffer = string.Empty;

        // 마지막 입력 시각
        private static DateTime lastInputTime = DateTime.MinValue;
        // 컨트롤(ListBox/DataGrid)별로 추정한 표시 속성명 캐시
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, string> namePathCache = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, string>();
        // 마지막으로 입력이 일어난 ItemsControl(TreeView/ListBox/DataGrid)
        private static ItemsControl lastControl;

        /// <summary>
        /// 컨트롤에 키 입력 처리기를 붙인다. 컨트롤마다 한 번만 호출.
        /// </summary>
        public static void Attach(FrameworkElement owner)
        {
            if (owner == null) return;
            // handledEventsToo lets the handler run even after a child element has already marked
            // the text input handled.
            owner.AddHandler(UIElement.PreviewTextInputEvent, new TextCompositionEventHandler(OnPreviewTextInput), handledEventsToo: true);
        }

        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                string text = e.Text;
                if (string.IsNullOrEmpty(text)) return;
                char typed = text[0];
                // Only the first character of the composition is used, and control characters end
                // the handling.
                if (char.IsControl(typed)) return;
                // 입력 중인 문자열이 없을 때의 공백은 무시한다
                if (typed == ' ' && buffer.Length == 0) return;

                // 포커스가 입력창/편집 가능한 콤보박스 안이면 처리하지 않는다
                DependencyObject src = Keyboard.FocusedElement as DependencyObject ?? e.OriginalSource as DependencyObject;
                // Searches from the keyboard-focused element when there is one and from the
                // event's original source otherwise; with neither there is nothing to search from.
                if (src == null) return;
                // Typing inside a text box or editable combo box, even one nested in a grid cell
                // or list item, is left to that editor.
                if (IsInEditor(src)) return;

                ItemsControl items = FindSearchHost(src);
                // Empty hosts are ignored, and the buffer and timestamp are left as they were.
                if (items == null || items.Items == null || items.Items.Count == 0) return;

                DateTime now = DateTime.UtcNow;
                // The buffer survives only while keys arrive within ResetMilliseconds of each
                // other on the same host.
                if (!ReferenceEquals(items, lastControl) || (now - lastInputTime).TotalMilliseconds > ResetMilliseconds) buffer = string.Empty;
                lastInputTime = now;
                lastControl = items;

                // Repeating one character cycles instead of extending: with buffer "a", typing "a"
                // keeps the buffer at "a" and moves to the next item starting with "a", while
                // buffer "ab" plus "b" becomes "abb".
                bool repeat = buffer.Length > 0 && buffer.All((char c) => c == typed);
                buffer = repeat ? typed.ToString() : buffer + typed;

                // The event is marked handled only when an item was selected, so keys with no
                // match still reach other handlers; all exceptions are swallowed.
                if (Search(items, buffer, repeat)) e.Handled = true;
            }
            catch { }
        }

        /// <summary>입력 위치에서 조상을 따라 올라가며 편집 중인 입력창/콤보박스가 있는지 확인한다.</summary>
        private static bool IsInEditor(DependencyObject element)
        {
            // Walks up to the root; any TextBoxBase ancestor or editable ComboBox ancestor counts
            // as an active editor.
            for (DependencyObject cur = element; cur != null; cur = GetParent(cur))
            {
                if (cur is TextBoxBase) return true;
                if (cur is ComboBox combo && combo.IsEditable) return true;
            }
            return false;
        }

        /// <summary>입력이 일어난 위치에서 조상을 따라 올라가며 검색 대상(TreeView/ListBox/DataGrid)을 찾는다.</summary>
        private static ItemsControl FindSearchHost(DependencyObject element)
        {
            for (DependencyObject cur = element; cur != null; cur = GetParent(cur))
            {
                // TreeViewItem is itself an ItemsControl, so it is passed over to reach its
                // TreeView; other ItemsControls that are neither ListBox nor DataGrid are also
                // passed over, letting an outer host be found.
                if (cur is TreeView tree) return tree;
                if (cur is TreeViewItem) continue;
                ItemsControl control = cur as ItemsControl;
                if (control == null) continue;
                if (control is ListBox) return control;
                if (control is DataGrid) return control;
            }
            return null;
        }

        /// <summary>시각 트리 부모 → 논리 트리 순으로 상위 객체를 가져온다.</summary>
        private static DependencyObject GetParent(DependencyObject element)
        {
            try
            {
                // Visual and Visual3D elements use their visual parent; other elements, or
                // elements with no visual parent, fall back to the logical parent.
                if (element is Visual || element is Visual3D)
                {
                    DependencyObject parent = VisualTreeHelper.GetParent(element);
                    if (parent != null) return parent;
                }
            }
            catch { }
            return LogicalTreeHelper.GetParent(element);
        }

        private static bool Search(ItemsControl control, string prefix, bool cycle)
        {
            TreeView treeView = control as TreeView;
            if (treeView != null) return SearchTree(treeView, prefix, cycle);

            IList items = control.Items;
            int count = items.Count;
            if (count == 0) return false;

            string source = GetSearchPath(control);
            int current = GetCurrentIndex(control);
            // When cycling, the scan starts after the current item; otherwise it starts at that
            // item, so a growing buffer keeps the current item while it still matches. Current 4
            // gives start 5 or 4; no current item (-1) gives 0 either way.
            int start = cycle ? current + 1 : (current < 0 ? 0 : current);
            int index = FindIndex(items, source, prefix, start, count, startsWith: true);
            // The contains pass runs only when no item anywhere starts with the text.
            if (index < 0) index = FindIndex(items, source, prefix, start, count, startsWith: false);
            if (index < 0) return false;

            SelectItem(control, items[index]);
            return true;
        }

        private static int FindIndex(IList items, string path, string prefix, int start, int count, bool startsWith)
        {
            for (int j = 0; j < count; j++)
            {
                // Wraps around: with count 5 and start 5, the scan checks indexes 0 through 4.
                int index = ((start + j) % count + count) % count;
                string value = GetItemText(items[index], path);
                if (string.IsNullOrEmpty(value)) continue;
                bool match = startsWith ? value.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase) : value.IndexOf(prefix, StringComparison.CurrentCultureIgnoreCase) >= 0;
                if (match) return index;
            }
            return -1;
        }

        private static string GetSearchPath(ItemsControl control)
        {
            try
            {
                DataGrid grid = control as DataGrid;
                if (grid != null && grid.Columns != null && grid.Columns.Count > 0)
                {
                    // Only visible columns count, in on-screen order; a column with an active sort
                    // direction wins, otherwise the leftmost one is used.
                    var columns = grid.Columns.Where((DataGridColumn c) => c.Visibility == Visibility.Visible).OrderBy((DataGridColumn c) => c.DisplayIndex).ToList();
                    if (columns.Count == 0) return null;
                    DataGridColumn col = columns.FirstOrDefault((DataGridColumn c) => c.SortDirection.HasValue) ?? columns[0];
                    // 열의 정렬 속성을 우선 사용한다
                    if (!string.IsNullOrEmpty(col.SortMemberPath)) return col.SortMemberPath;
                    var bound = col as DataGridBoundColumn;
                    var binding = bound == null ? null : bound.Binding as Binding;
                    // Falls back to the column's binding path; if there is none, the result is
                    // null and GetItemText reads items by property reflection.
                    if (binding != null && binding.Path != null && !string.IsNullOrEmpty(binding.Path.Path)) return binding.Path.Path;
                    return null;
                }
                // Outside a DataGrid, the attached TextSearch.TextPath is used first, then
                // DisplayMemberPath, then a guessed property name.
                string path = TextSearch.GetTextPath(control);
                if (!string.IsNullOrEmpty(path)) return path;
                if (!string.IsNullOrEmpty(control.DisplayMemberPath)) return control.DisplayMemberPath;
                return GuessNamePath(control);
            }
            catch { }
            return null;
        }

        // 우선 속성 목록에서의 순위(목록에 없으면 뒤쪽)
        private static int GetPropertyPriority(string name)
        {
            // Null ranks last and any unlisted name just ahead of it, so a listed name always
            // beats an unlisted one.
            if (name == null) return int.MaxValue;
            int index = Array.IndexOf(PreferredPropertyNames, name);
            return index >= 0 ? index : int.MaxValue - 1;
        }

        /// <summary>화면에 생성된 항목을 스캔해 표시 텍스트와 가장 많이 일치하는 문자열 속성명을 추정한다.</summary>
        private static string GuessNamePath(ItemsControl control)
        {
            // A cached name is reused; a guess that fails is not cached and is tried again on the
            // next search.
            if (namePathCache.TryGetValue(control, out string cached)) return cached;
            try
            {
                var rows = new List<KeyValuePair<object, string>>();
                // Samples at most 20 rows whose containers have been generated and that show
                // non-blank text.
                for (int i = 0; i < control.Items.Count && rows.Count < 20; i++)
                {
                    DependencyObject container = control.ItemContainerGenerator.ContainerFromIndex(i);
                    if (container == null) continue;
                    string label = CollectText(container);
                    if (string.IsNullOrWhiteSpace(label)) continue;
                    rows.Add(new KeyValuePair<object, string>(control.Items[i], label));
                }
                if (rows.Count == 0) return null;
                var firstItem = rows[0].Key;
                // Candidate properties come only from the type of the first sampled item.
                Type type = firstItem == null ? null : firstItem.GetType();
                if (type == null) return null;
                string best = null;
                int bestScore = 0;
                foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!p.CanRead || p.GetIndexParameters().Length > 0 || p.PropertyType != typeof(string)) continue;
                    int score = 0;
                    foreach (var row in rows)
                    {
                        string value = null;
                        try { value = p.GetValue(row.Key, null) as string; } catch { }
                        if (string.IsNullOrWhiteSpace(value)) continue;
                        // A property earns one point for each sampled row whose rendered text
                        // contains its value, ignoring case.
                        if (row.Value.IndexOf(value, StringComparison.CurrentCultureIgnoreCase) >= 0) score++;
                    }
                    // The highest score wins; ties between positive scores go to the property
                    // listed earlier in PreferredPropertyNames, and if no row matches, best stays
                    // null.
                    if (score > bestScore || (score == bestScore && score > 0 && GetPropertyPriority(p.Name) < GetPropertyPriority(best)))
                    {
                        best = p.Name;
                        bestScore = score;
                    }
                }
                if (best == null) return null;
                // The weak table stores the name without keeping the control alive.
                namePathCache.Add(control, best);
                return best;
            }
            catch { return null; }
        }

        private static string CollectText(DependencyObject element)
        {
            var sb = new StringBuilder();
            AppendText(element, sb, 0);
            return sb.ToString();
        }

        private static void AppendText(DependencyObject element, StringBuilder builder, int depth)
        {
            // Stops past depth 24 or once more than 512 characters are gathered; a TextBlock with
            // text adds all of its Text, its children are not visited, and pieces are joined
            // without separators.
            if (element == null || depth > 24 || builder.Length > 512) return;
            var tb = element as TextBlock;
            if (tb != null && !string.IsNullOrEmpty(tb.Text))
            {
                builder.Append(tb.Text);
                return;
            }
            int count = 0;
            try { count = VisualTreeHelper.GetChildrenCount(element); }
            catch { }
            for (int i = 0; i < count; i++) AppendText(VisualTreeHelper.GetChild(element, i), builder, depth + 1);
        }

        private static int GetCurrentIndex(ItemsControl control)
        {
            var listBox = control as ListBox;
            if (listBox != null) return listBox.SelectedIndex;
            var grid = control as DataGrid;
            if (grid != null)
            {
                try
                {
                    // The view's current item is tried first; if it is missing or not found in
                    // Items, SelectedIndex is used.
                    object currentItem = grid.Items.CurrentItem;
                    if (currentItem != null)
                    {
                        int index = grid.Items.IndexOf(currentItem);
                        if (index >= 0) return index;
                    }
                }
                catch { }
                return grid.SelectedIndex;
            }
            return -1;
        }

        private static int GetSelectedIndex(ItemsControl control)
        {
            var listBox = control as ListBox;
            if (listBox != null) return listBox.SelectedIndex;
            var grid = control as DataGrid;
            if (grid != null) return grid.SelectedIndex;
            return -1;
        }

        /// <summary>ListBox/DataGrid 에서 항목을 보이게 하고 선택한다. 여러 항목이 선택된 다중 선택 컨트롤은 기존 선택을 유지한다.</summary>
        private static void SelectItem(ItemsControl control, object item)
        {
            var listBox = control as ListBox;
            if (listBox != null)
            {
                // When a multi-select list already has more than one item selected, the match is
                // only scrolled into view and focused, keeping the existing selection.
                bool multi = listBox.SelectionMode != SelectionMode.Single && listBox.SelectedItems.Count > 1;
                listBox.ScrollIntoView(item);
                // ContainerFromItem can still return null after scrolling; focusing and IsSelected
                // are then skipped, and SelectedItem alone sets the selection.
                var container = listBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (container != null) container.Focus();
                if (!multi)
                {
                    listBox.SelectedItem = item;
                    if (container != null) container.IsSelected = true;
                }
                return;
            }

            var grid = control as DataGrid;
            if (grid != null)
            {
                bool multi = grid.SelectionMode != DataGridSelectionMode.Single && grid.SelectedItems.Count > 1;
                grid.ScrollIntoView(item);
                // A failure to move currency is ignored, so selection still goes ahead.
                try { grid.Items.MoveCurrentTo(item); }
                catch { }
                if (!multi) grid.SelectedItem = item;
            }
        }

        private static bool SearchTree(TreeView tree, string prefix, bool cycle)
        {
            List<TreeViewItem> list = new List<TreeViewItem>();
            // Flattens the tree into display order, so the same wrap-around scan used for lists
            // applies.
            CollectTreeItems(tree, list);
            if (list.Count == 0) return false;

            // Gives -1 when no visible, collected item is selected, so the scan starts at the top.
            int selected = list.FindIndex((TreeViewItem t) => t.IsSelected);
            int start = cycle ? selected + 1 : (selected < 0 ? 0 : selected);
            int index = FindTreeIndex(list, prefix, start, startsWith: true);
            if (index < 0)
            {
                index = FindTreeIndex(list, prefix, start, startsWith: false);
            }

            if (index < 0) return false;

            TreeViewItem found = list[index];
            found.IsSelected = true;
            found.BringIntoView();
            found.Focus();
            return true;
        }

        private static int FindTreeIndex(List<TreeViewItem> items, string prefix, int start, bool startsWith)
        {
            int count = items.Count;
            for (int i = 0; i < count; i++)
            {
                int index = ((start + i) % count + count) % count;
                string text = GetItemText(items[index]);
                if (!string.IsNullOrEmpty(text))
                {
                    bool match = (startsWith ? text.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase) : (text.IndexOf(prefix, StringComparison.CurrentCultureIgnoreCase) >= 0));
                    if (match)
                    {
                        return index;
                    }
                }
            }

            return -1;
        }

        private static void CollectTreeItems(ItemsControl control, List<TreeViewItem> result)
        {
            for (int i = 0; i < control.Items.Count; i++)
            {
                // Uses the generated container, or the item itself when items are TreeViewItems;
                // hidden items and items without a container are skipped, and children are visited
                // only under expanded items.
                TreeViewItem t = (control.ItemContainerGenerator.ContainerFromIndex(i) as TreeViewItem) ?? (control.Items[i] as TreeViewItem);
                if (t == null || t.Visibility != Visibility.Visible) continue;
                result.Add(t);
                if (t.IsExpanded) CollectTreeItems(t, result);
            }
        }

        private static string GetItemText(object item)
        {
            return GetItemText(item, null);
        }

        private static string GetItemText(object item, string path)
        {
            if (item == null) return null;
            if (item is string text) return text;
            if (item is TreeViewItem t) return TrimLeadingSymbols((t.Header == null) ? null : t.Header.ToString());
            if (!string.IsNullOrEmpty(path))
            {
                object value = GetPathValue(item, path);
                return (value != null) ? TrimLeadingSymbols(System.Convert.ToString(value)) : null;
            }
            Type type = item.GetType();
            PropertyInfo property;
            lock (propertyCache)
            {
                if (!propertyCache.TryGetValue(type, out property))
                {
                    // Picks the first readable string property named in PreferredPropertyNames, in
                    // list order, and otherwise any readable public string property; a null result
                    // is cached too, under the lock.
                    property = (PreferredPropertyNames.Select((string name) => type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public)).FirstOrDefault((PropertyInfo p) => p != null && p.PropertyType == typeof(string) && p.CanRead) ?? type.GetProperties(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault((PropertyInfo p) => p.PropertyType == typeof(string) && p.CanRead));
                    propertyCache[type] = property;
                }
            }

            if (property != null)
            {
                try
                {
                    return TrimLeadingSymbols(property.GetValue(item, null) as string);
                }
                catch { }
            }

            string shown = item.ToString();
            // A ToString that only returns the type name carries no item text, so such items are
            // never matched.
            if (shown == type.FullName || shown == type.Name) return null;
            return TrimLeadingSymbols(shown);
        }

        private static object GetPathValue(object item, string path)
        {
            try
            {
                object current = item;
                // Follows a dotted path one public property at a time, so "Owner.Name" reads Owner
                // and then its Name; a null step, a missing or unreadable property, or an
                // exception gives null.
                foreach (string segment in path.Split('.'))
                {
                    if (current == null) return null;
                    PropertyInfo property = current.GetType().GetProperty(segment, BindingFlags.Instance | BindingFlags.Public);
                    if (property == null || !property.CanRead) return null;
                    current = property.GetValue(current, null);
                }

                return current;
            }
            catch
            {
                return null;
            }
        }

        // 앞쪽의 공백·기호·구두점을 제거한다(모두 그런 문자면 원래 문자열을 그대로 돌려준다)
        private static string TrimLeadingSymbols(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            int i = 0;
            // Skips leading whitespace, symbols, punctuation and surrogate chars, so "  #Alpha"
            // becomes "Alpha"; a string made only of such characters, like "***", is returned
            // unchanged.
            for (; i < value.Length && (char.IsWhiteSpace(value[i]) || char.IsSymbol(value[i]) || char.IsPunctuation(value[i]) || char.IsSurrogate(value[i])); i++) { }
            return i < value.Length ? value.Substring(i) : value;
        }
    }
}
