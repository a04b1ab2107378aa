/*
 * Lets the user check items from a list of TypeItem names, with a search box filter and
 * multi-select. The checked state lives in _selectedNames rather than in the ListBox. The set is
 * only updated from user selection changes, and the visible selection is rebuilt from it after
 * every filter refresh, so items hidden by the search keep their state. OK writes the set back to
 * each item's IsChecked. Theme brushes in the window resources are replaced on open and on toggle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.Column
{
    public partial class TypeSelectWindow : Window
    {
        private readonly List<TypeItem> _items;
        private readonly ICollectionView _view;
        /// <summary>
        /// Keyed by name, so items with the same name share one checked state.
        /// </summary>
        private readonly HashSet<string> _selectedNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// While set, OnSelectionChanged leaves _selectedNames untouched, so code-driven selection
        /// changes don't alter the stored choice.
        /// </summary>
        private bool _suppressSelectionChanged;

        public TypeSelectWindow(List<TypeItem> items, Window owner = null)
        {
            InitializeComponent();
            _items = items;
            Owner = owner;

            // Constrain height to screen work area (minus 40px margin)
            try
            {
                // On failure the XAML height is kept.
                double screenH = SystemParameters.WorkArea.Height - 40;
                if (this.Height > screenH) this.Height = Math.Max(this.MinHeight, screenH);
            }
            catch { /* fail silent — Height from XAML stays as-is */ }

            var labels = _items.Select(i => i.Name).ToList();
            foreach (var i in _items) if (i.IsChecked) _selectedNames.Add(i.Name);

            TypeListBox.ItemsSource = labels;
            // The ListBox shows this same list, so the filter on its default view decides which
            // names the ListBox displays.
            _view = CollectionViewSource.GetDefaultView(labels);
            // The filter reads SearchBox each time the view refreshes.
            _view.Filter = o => Filter(o as string);

            SyncListSelectionFromStored();
            UpdateCount();

            // Theme
            ThemeManager.Initialize();
            Apply(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
            Loaded += (s, e) => SearchBox.Focus();
        }

        private bool Filter(string label)
        {
            var term = SearchBox?.Text;
            if (string.IsNullOrWhiteSpace(term)) return true;
            if (label == null) return false;
            // Every space-separated token must occur in the label
            var tokens = term.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var t in tokens)
            {
                if (label.IndexOf(t, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }
            return true;
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            if (txtPlaceholder != null)
                txtPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
            if (_view == null) return;
            // Suppressed during Refresh so that names hidden by the filter are not removed from
            // the stored set.
            _suppressSelectionChanged = true;
            try { _view.Refresh(); }
            finally { _suppressSelectionChanged = false; }
            // The selection of the names still visible is restored from the set.
            SyncListSelectionFromStored();
            UpdateCount();
        }

        private void SyncListSelectionFromStored()
        {
            _suppressSelectionChanged = true;
            try
            {
                TypeListBox.SelectedItems.Clear();
                // A snapshot of the items is taken before SelectedItems is modified.
                foreach (string label in TypeListBox.Items.Cast<string>().ToList())
                    if (_selectedNames.Contains(label))
                        TypeListBox.SelectedItems.Add(label);
            }
            finally { _suppressSelectionChanged = false; }
        }

        private void OnThemeToggle(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            Apply(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// true picks the first palette and false the second; each call replaces the brushes the
        /// XAML looks up by these keys.
        /// </summary>
        private void Apply(bool d)
        {
            if (d)
            {
                S("WindowBg", "#1E1E1E");
                S("Surface", "#262626");
                S("SurfaceHover", "#333333");
                S("Border", "#3E3E3E");
                S("BorderHover", "#555555");
                S("Gold", "#D4A256");
                S("GoldDim", "#B08A43");
                S("TextPrimary", "#DCDCDC");
                S("TextSecondary", "#9B9B9B");
                S("TextMuted", "#646464");
            }
            else
            {
                S("WindowBg", "#F0F0F0");
                S("Surface", "#FFFFFF");
                S("SurfaceHover", "#E8E8E8");
                S("Border", "#CCCCCC");
                S("BorderHover", "#B0B0B0");
                S("Gold", "#C4923E");
                S("GoldDim", "#A07A32");
                S("TextPrimary", "#1A1A1A");
                S("TextSecondary", "#555555");
                S("TextMuted", "#888888");
            }
        }

        private void S(string k, string c)
        {
            // The colour text is parsed into a new brush each time it is stored.
            Resources[k] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c));
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_suppressSelectionChanged)
            {
                foreach (var removed in e.RemovedItems.OfType<string>())
                    _selectedNames.Remove(removed);
                foreach (var added in e.AddedItems.OfType<string>())
                    _selectedNames.Add(added);
            }
            // The count refreshes even for suppressed changes.
            UpdateCount();
        }

        private void OnSelectAll(object sender, RoutedEventArgs e)
        {
            // Items holds only the filtered names, so this selects the visible names; the change
            // then reaches the set through OnSelectionChanged.
            TypeListBox.SelectAll();
        }

        private void OnDeselectAll(object sender, RoutedEventArgs e)
        {
            // Clears only the visible names; stored names that are hidden stay checked.
            TypeListBox.UnselectAll();
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            // Apply stored selection back to items
            foreach (var item in _items)
                item.IsChecked = _selectedNames.Contains(item.Name);
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void UpdateCount()
        {
            int picked = _selectedNames.Count;
            int total = _items?.Count ?? 0;
            // Counts the items left after filtering.
            int visible = TypeListBox.Items.Count;
            // The shown count is added only when the filter hides some items.
            StatusText.Text = visible < total
                ? QUANOVIO.Shared.Lang.T($"{picked} of {total} selected ({visible} shown)", $"{picked}/{total} SELECECIONADO(S) ({visible} VISIVEIS)")
                : QUANOVIO.Shared.Lang.T($"{picked} of {total} selected", $"{picked}/{total} SELECECIONADO(S)");
        }
    }
}
