/*
 * Lets the user pick structural framing elements in Revit through an external event, choose types
 * from a searchable checklist window, and turn hex strings into colors for bindings.
 * PickBeamsHandler hides the caller's UI through a callback, runs a filtered multi-pick, shows the
 * UI again and then hands the result to OnPicked. TypeSelectWindow keeps the checked names in its
 * own set rather than relying on the ListBox selection, because filtering drops hidden items from
 * that selection. A _syncing flag stops selection changes made by code from being written back
 * into the set. Checked state is copied back to the caller's items only on OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.IssueRecord.Utils;
using Document = Autodesk.Revit.DB.Document;

namespace QUANOVIO.Beam
{
    #region ===== 拾取梁 =====

    public class PickBeamsHandler : IExternalEventHandler
    {
        /// <summary>
        /// Receives the distinct valid ids that were picked, or null on cancel, on failure or when
        /// there is no active document.
        /// </summary>
        public Action<List<ElementId>> OnPicked { get; set; }
        public Action OnRequestHide { get; set; }
        public Action OnRequestShow { get; set; }

        public string GetName() => "拾取梁元素";

        public void Execute(UIApplication app)
        {
            List<ElementId> result = null;
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                if (uidoc == null) return;
                // The inner finally below shows the UI again even when the pick is cancelled or
                // throws.
                OnRequestHide?.Invoke();
                try
                {
                    try
                    {
                        IList<Reference> refs = uidoc.Selection.PickObjects(
                            ObjectType.Element, new BeamSelectionFilter2(), Shared.Lang.T("拾取梁...", "Pick beams..."));
                        // Invalid ids are filtered out and repeated ids are collapsed, so an
                        // element picked twice yields one id.
                        result = refs?.Select(r => r.ElementId)
                            .Where(id => id != ElementId.InvalidElementId)
                            .Distinct()
                            .ToList() ?? new List<ElementId>();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { result = null; }
                }
                finally
                {
                    OnRequestShow?.Invoke();
                }
            }
            catch { result = null; }
            finally
            {
                // Runs from the outer finally, so it also fires after the early return on a
                // missing document (with null); exceptions thrown by the callback are swallowed so
                // none escape Execute.
                try { OnPicked?.Invoke(result); } catch { }
            }
        }

        private class BeamSelectionFilter2 : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                // Compares the numeric value of the category id with the structural framing enum;
                // a null category or any exception rejects the element.
                try { return e?.Category != null && ElementIdHelper.GetValue(e.Category.Id) == (long)BuiltInCategory.OST_StructuralFraming; }
                catch { return false; }
            }
            /// <summary>
            /// Rejects every reference-level pick, so only AllowElement decides what can be picked.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }

    #endregion

    #region ===== 类型勾选窗口 =====

    /// <summary>
    /// 类型勾选窗口:搜索 + 全选/清空 + 确定。
    /// 调用方传入 items (IsChecked 为初值) 并 ShowDialog。
    /// </summary>
    public partial class TypeSelectWindow : System.Windows.Window
    {
        private readonly List<TypeItem> _items;
        /// <summary>
        /// Holds the checked names and is what OK reads; the ordinal comparer keeps names that
        /// differ only in case as separate entries.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _sel = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        private readonly System.ComponentModel.ICollectionView _view;
        /// <summary>
        /// Set while code changes the ListBox selection or refreshes the view, so
        /// TypeList_SelectionChanged does not treat those changes as user edits.
        /// </summary>
        private bool _syncing;

        public TypeSelectWindow(List<TypeItem> items, System.Windows.Window owner = null)
        {
            InitializeComponent();
            _items = items;
            Owner = owner;
            // PP-DESIGN:按工作区高度守卫窗口最大高度(小屏/150%DPI 不越界)
            try
            {
                // Leaves a 40-unit margin, e.g. a 1040-high work area caps the window at 1000, but
                // never below MinHeight.
                double maxH = System.Windows.SystemParameters.WorkArea.Height - 40;
                if (Height > maxH) Height = Math.Max(MinHeight, maxH);
            }
            catch { }

            var allView = items.Select(t => t.Name).ToList();
            foreach (var t in _items) if (t.IsChecked) _sel.Add(t.Name);

            typeListBox.ItemsSource = allView;
            // This is the default view of the same list used as ItemsSource, so the filter set
            // here decides which names the ListBox shows.
            _view = System.Windows.Data.CollectionViewSource.GetDefaultView(allView);
            _view.Filter = o => MatchFilter(o as string);
            RefreshSelectionDisplay();
            UpdateSummary();

            Shared.ThemeManager.Initialize();
            ApplyPalette(Shared.ThemeManager.ForWindow(this));
            Shared.ThemeManager.SetToggle(themeToggleButton, Shared.ThemeManager.ForWindow(this));
            Loaded += (_, __) => searchBox.Focus();
        }

        /// <summary>
        /// Every space-separated keyword must appear, ignoring case, e.g. "w 12" matches "W12x26";
        /// a blank search shows all names.
        /// </summary>
        private bool MatchFilter(string name)
        {
            string kw = searchBox?.Text;
            if (string.IsNullOrWhiteSpace(kw)) return true;
            if (name == null) return false;
            foreach (var k in kw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (name.IndexOf(k, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (searchPlaceholder != null)
                searchPlaceholder.Visibility = string.IsNullOrEmpty(searchBox.Text)
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (_view == null) return;
            // Refreshing removes hidden names from the ListBox selection; with _syncing set those
            // removals leave _sel intact, and RefreshSelectionDisplay then reselects the visible
            // checked names.
            _syncing = true;
            try { _view.Refresh(); } finally { _syncing = false; }
            RefreshSelectionDisplay();
            UpdateSummary();
        }

        private void RefreshSelectionDisplay()
        {
            _syncing = true;
            try
            {
                typeListBox.SelectedItems.Clear();
                // Takes a snapshot of the items before SelectedItems is changed inside the loop.
                foreach (string name in typeListBox.Items.Cast<string>().ToList())
                    if (_sel.Contains(name)) typeListBox.SelectedItems.Add(name);
            }
            finally { _syncing = false; }
        }

        private void Theme_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Shared.ThemeManager.ToggleWindow(this);
            ApplyPalette(Shared.ThemeManager.ForWindow(this));
            Shared.ThemeManager.SetToggle(themeToggleButton, Shared.ThemeManager.ForWindow(this));
        }

        private void ApplyPalette(bool dark)
        {
            if (dark)
            {
                // The dark branch uses fixed colours, while the light branch takes most of its
                // values from ThemeManager.
                Set("PPWinBg", "#8E9AAF"); Set("PPPanelBg", "#CCD0D2"); Set("PPBorder", "#2F343B");
                Set("PPInputBg", "#FFFFFF"); Set("PPPrimaryFg", "#FFFFFF"); Set("PPText", "#1F2933");
                Set("PPTextMuted", "#52606D"); Set("PPSearchFg", "#1F2933"); Set("PPPrimaryBg", "#4C956C");
                Set("PPSelBg", "#4CC9F0");
                return;
            }
            Set("PPWinBg", Shared.ThemeManager.WinBg); Set("PPPanelBg", Shared.ThemeManager.PanelBg);
            Set("PPBorder", Shared.ThemeManager.Border); Set("PPInputBg", Shared.ThemeManager.InputBg);
            Set("PPPrimaryFg", "#FFFFFF"); Set("PPText", Shared.ThemeManager.Text);
            Set("PPTextMuted", Shared.ThemeManager.TextMuted); Set("PPSearchFg", "White");
            Set("PPPrimaryBg", Shared.ThemeManager.PrimaryBg); Set("PPSelBg", Shared.ThemeManager.SelBg);
        }

        private void Set(string key, string hex)
        {
            // Replaces the brush in the window resources, so anything bound to the key picks up
            // the new colour; an unparseable string throws here.
            Resources[key] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        private void TypeList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_syncing)
            {
                // Only user clicks reach this point; Select all and Clear affect only the visible
                // names, so checked names hidden by the filter keep their state.
                foreach (string name in e.RemovedItems.OfType<string>()) _sel.Remove(name);
                foreach (string name in e.AddedItems.OfType<string>()) _sel.Add(name);
            }
            UpdateSummary();
        }

        private void SelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Selects only the names that pass the current filter, and each one is added to _sel
            // through the handler.
            typeListBox.SelectAll();
        }

        private void Clear_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            typeListBox.UnselectAll();
        }

        private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Writes the result back only here, so Cancel leaves every item's IsChecked as it was.
            foreach (var t in _items) t.IsChecked = _sel.Contains(t.Name);
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void UpdateSummary()
        {
            int selN = _sel.Count;
            int total = _items?.Count ?? 0;
            int show = typeListBox.Items.Count;
            // With 3 checked, 20 total and 5 visible this shows "3 / 20 types, showing 5"; without
            // a filter the shorter form is used.
            countText.Text = show >= total
                ? Shared.Lang.T($"{selN} / {total} 种类", $"{selN} / {total} types")
                : Shared.Lang.T($"{selN} / {total} 种类,当前显示 {show} 种",
                                $"{selN} / {total} types, showing {show}");
        }
    }

    #endregion

    public class HexToColorConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                string hex = value as string;
                // Null, empty or non-string values give Transparent, and so does any string the
                // parser rejects.
                if (string.IsNullOrEmpty(hex))
                    return System.Windows.Media.Colors.Transparent;

                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            }
            catch
            {
                return System.Windows.Media.Colors.Transparent;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter works one way only, so a two-way binding that writes back will throw.
            throw new NotSupportedException();
        }
    }
}
