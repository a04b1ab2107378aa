/*
 * Shows a dialog for picking wall types by name from a list of WallTypeItem, with a search filter,
 * a light/dark theme toggle and a selection count. The set of checked names, not the ListBox
 * selection, holds the state, so names hidden by the filter stay checked. After each filter
 * refresh the ListBox selection is rebuilt from that set, and _suppress stops those programmatic
 * changes from being written back into it. IsChecked on the items is written only when OK is
 * pressed. A converter that turns hex strings into colors is declared alongside.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using QUANOVIO.Shared;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Colors = System.Windows.Media.Colors;
using IValueConverter = System.Windows.Data.IValueConverter;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace QUANOVIO.AutoWall
{
    public partial class WallTypeSelectWindow : Window
    {
        private readonly List<WallTypeItem> _items;
        private readonly ICollectionView _view;
        /// <summary>
        /// Holds the names of checked items under ordinal comparison. Items that share a name share
        /// one entry, so on OK they all get the same state.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _checkedNames =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// True while code changes the ListBox selection, so LbTypes_SelectionChanged leaves
        /// _checkedNames alone.
        /// </summary>
        private bool _suppress;

        public WallTypeSelectWindow(List<WallTypeItem> items, Window owner = null)
        {
            InitializeComponent();
            _items = items;
            Owner = owner;

            // Cap window height to screen work area
            try
            {
                // Keeps the window within the work area less a 40-pixel margin. For example, a
                // 1080-pixel work area gives a cap of 1040. Height never drops below MinHeight.
                double screenH = System.Windows.SystemParameters.WorkArea.Height - 40.0;
                if (Height > screenH)
                    Height = Math.Max(MinHeight, screenH);
            }
            catch { }

            var all = _items.Select(i => i.Name).ToList();
            foreach (var it in _items) if (it.IsChecked) _checkedNames.Add(it.Name);

            TypeListBox.ItemsSource = all;
            // The default view of the same list the ListBox shows, so its Filter decides what
            // TypeListBox.Items contains.
            _view = CollectionViewSource.GetDefaultView(all);
            _view.Filter = FilterName;
            ApplySelection();
            UpdateCount();

            ThemeManager.Initialize();
            ApplyThemeResources(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
            Loaded += (_, __) => SearchBox.Focus();
        }

        /// <summary>
        /// An item passes only if it contains every space-separated token, ignoring case. For
        /// example, "basic 200" keeps "Basic Wall 200mm" but drops "Basic Wall 100mm". Blank search
        /// text keeps everything.
        /// </summary>
        private bool FilterName(object o)
        {
            var s = o as string;
            var txt = SearchBox?.Text;
            if (string.IsNullOrWhiteSpace(txt)) return true;
            if (s == null) return false;
            foreach (var tok in txt.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (s.IndexOf(tok, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        private void FilterBox_Changed(object sender, TextChangedEventArgs e)
        {
            if (SearchPlaceholder != null)
                SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Returns early while _view is not yet assigned during construction.
            if (_view == null) return;
            // Refresh can remove selected items from the ListBox and raise SelectionChanged with
            // them as RemovedItems. Suppressing that keeps hidden names checked.
            _suppress = true;
            try { _view.Refresh(); }
            finally { _suppress = false; }
            ApplySelection();
            UpdateCount();
        }

        /// <summary>
        /// Selects exactly the visible items whose names are in _checkedNames. Items are copied
        /// with ToList before the loop starts.
        /// </summary>
        private void ApplySelection()
        {
            _suppress = true;
            try
            {
                TypeListBox.SelectedItems.Clear();
                foreach (string n in TypeListBox.Items.Cast<string>().ToList())
                    if (_checkedNames.Contains(n)) TypeListBox.SelectedItems.Add(n);
            }
            finally { _suppress = false; }
        }

        private void BtnTheme_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyThemeResources(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Replaces the same ten brush resources on the window with the dark or the light palette.
        /// </summary>
        private void ApplyThemeResources(bool isDark)
        {
            if (isDark)
            {
                SetResource("BgBrush", ThemeManager.DarkBg);
                SetResource("BgSecondaryBrush", ThemeManager.DarkBgSecondary);
                SetResource("BgTertiaryBrush", ThemeManager.DarkBgTertiary);
                SetResource("BgHoverBrush", ThemeManager.DarkBgHover);
                SetResource("BorderPrimaryBrush", ThemeManager.DarkBorderPrimary);
                SetResource("BorderSecondaryBrush", ThemeManager.DarkBorderSecondary);
                SetResource("TextPrimaryBrush", ThemeManager.DarkTextPrimary);
                SetResource("TextSecondaryBrush", ThemeManager.DarkTextSecondary);
                SetResource("AccentSuccessBrush", ThemeManager.DarkAccentSuccess);
                SetResource("AccentPrimaryBrush", ThemeManager.DarkAccentPrimary);
            }
            else
            {
                SetResource("BgBrush", ThemeManager.LightBg);
                SetResource("BgSecondaryBrush", ThemeManager.LightBgSecondary);
                SetResource("BgTertiaryBrush", ThemeManager.LightBgTertiary);
                SetResource("BgHoverBrush", ThemeManager.LightBgHover);
                SetResource("BorderPrimaryBrush", ThemeManager.LightBorderPrimary);
                SetResource("BorderSecondaryBrush", ThemeManager.LightBorderSecondary);
                SetResource("TextPrimaryBrush", ThemeManager.LightTextPrimary);
                SetResource("TextSecondaryBrush", ThemeManager.LightTextSecondary);
                SetResource("AccentSuccessBrush", ThemeManager.LightAccentSuccess);
                SetResource("AccentPrimaryBrush", ThemeManager.LightAccentPrimary);
            }
        }

        /// <summary>
        /// Parses the hex string with no fallback, so an unparsable value throws here.
        /// </summary>
        private void SetResource(string key, string hex)
        {
            Resources[key] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// User clicks add or remove names in the set. The count still updates when the change is
        /// suppressed.
        /// </summary>
        private void LbTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_suppress)
            {
                foreach (var n in e.RemovedItems.OfType<string>()) _checkedNames.Remove(n);
                foreach (var n in e.AddedItems.OfType<string>())   _checkedNames.Add(n);
            }
            UpdateCount();
        }

        /// <summary>
        /// SelectAll and UnselectAll act only on visible items. Through SelectionChanged they
        /// change only those names, so checked names hidden by the filter stay checked.
        /// </summary>
        private void BtnSelectAll_Click(object sender, RoutedEventArgs e) => TypeListBox.SelectAll();
        private void BtnClear_Click(object sender, RoutedEventArgs e) => TypeListBox.UnselectAll();

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Copies the checked state back onto every item. This is the only place the caller's
            // items are changed.
            foreach (var it in _items)
                it.IsChecked = _checkedNames.Contains(it.Name);
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without touching the items, so their IsChecked values stay as they were when
            // the dialog opened.
            DialogResult = false;
            Close();
        }

        private void UpdateCount()
        {
            // A shown count below total means the filter hides something. For example, 3 checked
            // out of 10 with 4 visible gives "3/10 selected (showing 4)". Lang.T receives the
            // Vietnamese text first and the English text second.
            int total = _items?.Count ?? 0;
            int sel = _checkedNames.Count;
            int shown = TypeListBox.Items.Count;
            StatusText.Text = shown < total
                ? QUANOVIO.Shared.Lang.T(
                    $"{sel}/{total} đã chọn (hiển thị {shown})",
                    $"{sel}/{total} selected (showing {shown})")
                : QUANOVIO.Shared.Lang.T(
                    $"{sel}/{total} đã chọn",
                    $"{sel}/{total} selected");
        }
    }

    /// <summary>
    /// Converts a hex colour string (#RRGGBB) to a Color.
    /// </summary>
    public class HexToColorConverter : IValueConverter
    {
        /// <summary>
        /// Returns Transparent for null, empty or unparsable input instead of throwing.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            try
            {
                string hex = value as string;
                if (string.IsNullOrEmpty(hex)) return Colors.Transparent;
                return (Color)WpfColorConverter.ConvertFromString(hex);
            }
            catch
            {
                return Colors.Transparent;
            }
        }

        /// <summary>
        /// Conversion works one way only, so any attempt to convert back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
