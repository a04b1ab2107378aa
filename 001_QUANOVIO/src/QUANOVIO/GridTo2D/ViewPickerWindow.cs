/*
 * A modal WPF picker over a fixed list of ViewItem entries, with a search box, an optional
 * single-select mode and a light/dark palette. Every search keystroke rebuilds the grouped, sorted
 * list through ApplyFilter, and ApplyFilter then refreshes the selection count. The confirm button
 * stays disabled until at least one view is selected. Confirm copies the selection into
 * SelectedViews before closing with DialogResult true, so the caller reads SelectedViews only
 * after a successful ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using QUANOVIO.Shared;

namespace QUANOVIO.GridTo2D
{
    public partial class ViewPickerWindow : Window
    {
        /// <summary>
        /// Empty until Confirm_Click fills it, and it stays empty after a cancel.
        /// </summary>
        public List<ViewItem> SelectedViews { get; private set; } = new List<ViewItem>();
        private readonly List<ViewItem> _allViews;
        private readonly bool _single;

        /// <summary>
        /// InitializeComponent must run first because the later steps use the named controls and
        /// window resources.
        /// </summary>
        public ViewPickerWindow(List<ViewItem> allViews, bool isSingleSelect = false, string title = null, string hint = null)
        {
            InitializeComponent();
            Shared.ThemeManager.Initialize();
            ApplyTheme(Shared.ThemeManager.ForWindow(this));
            _allViews = allViews;
            _single = isSingleSelect;

            if (title != null)
                titleBlock.Text = title;
            if (hint != null)
                hintBlock.Text = hint;

            if (isSingleSelect)
            {
                viewList.SelectionMode = System.Windows.Controls.SelectionMode.Single;
                // Runs after the hint argument is applied, so in single-select mode this text
                // replaces any hint the caller passed.
                hintBlock.Text = Shared.Lang.T("Nhấp đúp vào View để chọn", "Double-click a View to select");
            }

            // Fills the list with all views and runs UpdateCount, which disables confirm while
            // nothing is selected.
            ApplyFilter(string.Empty);
        }

        private void ThemeDark_Click(object sender, RoutedEventArgs e)
        {
            Shared.ThemeManager.ToggleWindow(this);
            ApplyTheme(Shared.ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Replaces the named brush resources in the window, which changes the palette at runtime.
        /// </summary>
        private void ApplyTheme(bool dark)
        {
            if (dark)
            {
                SetBrush("cpBg", "#FF0F1B29");
                SetBrush("cpSurface", "#FF162538");
                SetBrush("cpBorder", "#FF41566C");
                SetBrush("cpText", "#FFD6E2EC");
                SetBrush("cpSubText", "#FFAFC6D8");
                SetBrush("cpListBg", "#FF10283C");
                SetBrush("cpAccent", "#FF27BEC2");
                SetBrush("cpAccentText", "#FF0F1B29");
            }
            else
            {
                SetBrush("cpBg", "#FFF5F8FA");
                SetBrush("cpSurface", "#FFFFFFFF");
                SetBrush("cpBorder", "#FFBCD2D8");
                SetBrush("cpText", "#FF20323E");
                SetBrush("cpSubText", "#FF3D5B6E");
                SetBrush("cpListBg", "#FFFFFFFF");
                SetBrush("cpAccent", "#FF0E4F69");
                SetBrush("cpAccentText", "#FFFFFFFF");
            }
            // Null check keeps this call safe if the toggle button is absent.
            if (themeToggleButton != null)
                Shared.ThemeManager.SetToggle(themeToggleButton, dark);
        }

        private void SetBrush(string key, string hex)
        {
            // Overwrites the resource entry each time, so calling again swaps the palette.
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Matches view names by substring on every space-separated word, ignoring case.
        /// </summary>
        private void ApplyFilter(string query)
        {
            IEnumerable<ViewItem> list = _allViews;

            if (!string.IsNullOrWhiteSpace(query))
            {
                string q = query.Trim();
                // Example: " floor plan " becomes the words floor and plan, so "Floor Plan L1"
                // matches and "Floor 2" does not.
                string[] words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                list = list.Where(v =>
                    words.All(w => v.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // Builds a fresh collection view each time, sorted by ViewItemComparer and grouped on
            // the ViewType property.
            ICollectionView cvView = new ListCollectionView(list.ToList());
            ((ListCollectionView)cvView).CustomSort = new ViewItemComparer();
            cvView.GroupDescriptions.Add(new PropertyGroupDescription("ViewType"));
            viewList.ItemsSource = cvView;
            // Refreshes the count and the confirm button after the list is replaced.
            UpdateCount();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = searchBox.Text;
            searchPlaceholderBlock.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Visible : Visibility.Collapsed;
            clearSearchButton.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Collapsed : Visibility.Visible;
            // The search runs on every change, including the clears done by Escape and the clear
            // button.
            ApplyFilter(text);
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Clearing raises TextChanged, which restores the full list.
                searchBox.Clear();
                // Marked handled so the key is not processed any further.
                e.Handled = true;
            }
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            searchBox.Clear();
            searchBox.Focus();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Has no effect in single-select mode.
            if (_single) return;
            viewList.SelectAll();
        }

        private void ViewList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateCount();
        }

        private void UpdateCount()
        {
            int count = viewList.SelectedItems.Count;
            selectionCountBlock.Text = Shared.Lang.T($"{count} đã chọn", $"{count} selected");
            selectionStatusBlock.Text = count > 0
                ? Shared.Lang.T($"{count} View đã chọn", $"{count} View(s) selected")
                : "0 Views selected";
            // Confirm is allowed only when the selection is not empty.
            confirmButton.IsEnabled = count > 0;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Taken before DialogResult is set, because setting it closes the dialog.
            SelectedViews = viewList.SelectedItems.Cast<ViewItem>().ToList();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
