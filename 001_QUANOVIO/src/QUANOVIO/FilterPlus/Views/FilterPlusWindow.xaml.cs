/*
 * Code-behind for the filter window. It binds the view model, attaches the shared list helpers,
 * and keeps theme brushes in the window's own resources. It also turns mouse clicks on the
 * category and type lists into check toggles. A plain click flips one item and sets that list's
 * anchor index. A Shift-click with an anchor already set applies one state to the whole range from
 * the anchor to the clicked item, then recounts through the view model. A change to SearchText
 * clears the type anchor, because the displayed type list is rebuilt.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CheckBoxSelection;
using QUANOVIO.FilterPlus.ViewModels;
using QUANOVIO.FilterPlus.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.FilterPlus.Views
{
    public partial class FilterPlusWindow : Window
    {
        private readonly FilterPlusViewModel _viewModel;
        /// <summary>
        /// Holds the index in categoryList.Items of the last plain click; -1 means no anchor, and
        /// Shift-clicks then behave like plain clicks.
        /// </summary>
        private int _lastClickedCategoryIndex = -1;
        /// <summary>
        /// Holds the index into DisplayedTypes of the last plain click; it is only valid for the
        /// current filtered list, which is why a search change resets it to -1.
        /// </summary>
        private int _lastClickedTypeIndex = -1;

        public FilterPlusWindow(FilterPlusViewModel vm)
        {
            _viewModel = vm;
            DataContext = vm;
            InitializeComponent();
            ListBoxSorter.Attach(categoryList);
            FontScaler.Attach(this);
            TypeAhead.Attach(this);
            // Close this window when the VM signals.
            vm.RequestClose += Close;
            // Reset the type-range anchor when the search query changes.
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            // Initialize runs before ForWindow reads this window's theme state.
            ThemeManager.Initialize();
            ApplyThemeBrushes(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Hide the level-filter group.
        /// </summary>
        public void HideLevelFilter()
        {
            // The null check guards against the named panel being absent.
            if (levelFilterPanel != null)
                levelFilterPanel.Visibility = Visibility.Collapsed;
        }

        private void OnThemeToggleClick(object sender, RoutedEventArgs e)
        {
            // The toggle happens first so the brushes and button reflect the new state.
            ThemeManager.ToggleWindow(this);
            ApplyThemeBrushes(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Write per-window brush overrides into the window's own
        /// ResourceDictionary, so only this window flips.
        /// </summary>
        private void ApplyThemeBrushes(bool dark)
        {
            // Both branches write the same 22 keys, so every switch overwrites all earlier
            // overrides; the dark branch returns early so the light values do not overwrite it.
            if (dark)
            {
                Set("Brush.Accent",     "#34C98A");
                Set("Brush.Success",    "#34C98A");
                Set("Brush.BgSoft",     "#34C98A");
                Set("Brush.ColHeader",  "#1F242C");
                Set("Brush.InputBg",    "#1F242C");
                Set("Brush.TextMuted",  "#8B95A4");
                Set("Brush.Warn",       "#F0B429");
                Set("Brush.WarnBg",     "#2B2210");
                Set("Brush.Ink",        "#E5E9EF");
                Set("Brush.Border",     "#313742");
                Set("Brush.SuccessBg",  "#132A20");
                Set("Brush.PageBg",     "#1A1D25");
                Set("Brush.Panel",      "#1F242C");
                Set("Brush.InkSubtle",  "#8B95A4");
                Set("Brush.Surface",    "#1F242C");
                Set("Brush.BgMuted",    "#242830");
                Set("Brush.InkSoft",    "#ECFCF2");
                Set("Brush.Text",       "#E5E9EF");
                Set("Brush.BorderSoft", "#1F242C");
                Set("Brush.ToolBg",     "#1F242C");
                Set("Brush.Hover",      "#34C98A");
                Set("Brush.PanelBorder","#313742");
                return;
            }

            Set("Brush.Accent",     "#008A5B");
            Set("Brush.Success",    "#008A5B");
            Set("Brush.BgSoft",     "#008A5B");
            Set("Brush.ColHeader",  "#F7F8FA");
            Set("Brush.InputBg",    "#FFFFFF");
            Set("Brush.TextMuted",  "#6B7280");
            Set("Brush.Warn",       "#CC7A00");
            Set("Brush.WarnBg",     "#FFFAEB");
            Set("Brush.Ink",        "#1F2937");
            Set("Brush.Border",     "#E2E7EE");
            Set("Brush.SuccessBg",  "#EBFAF0");
            Set("Brush.PageBg",     "#F7F8FA");
            Set("Brush.Panel",      "#FFFFFF");
            Set("Brush.InkSubtle",  "#8A93A3");
            Set("Brush.Surface",    "#FFFFFF");
            Set("Brush.BgMuted",    "#F1F4F8");
            Set("Brush.InkSoft",    "#374151");
            Set("Brush.Text",       "#1F2937");
            Set("Brush.BorderSoft", "#FFFFFF");
            Set("Brush.ToolBg",     "#F1F4F8");
            Set("Brush.Hover",      "#FFFFFF");
            Set("Brush.PanelBorder","#E2E7EE");
        }

        private void Set(string key, string color)
        {
            // Each call replaces the resource with a new brush, and elements that use the key as a
            // DynamicResource update. ConvertFromString throws on text it cannot parse.
            Resources[key] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(color));
        }

        private void OnCategoryClick(object sender, MouseButtonEventArgs e)
        {
            // The click may land on any child inside an item template, so the visual tree is
            // walked up to find the CategoryNode.
            var node = FindItemContainer(e.OriginalSource as DependencyObject);
            if (node == null) return;

            var items = categoryList.Items.Cast<object>().ToList();
            int clickedIndex = items.IndexOf(node);
            if (clickedIndex < 0) return;

            // Shift: check/uncheck range between anchor and clicked
            bool isShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            // Each item in the range gets the opposite of the clicked item's current state, and a
            // null state counts as unchecked. For example, with the anchor at 2 and an unchecked
            // item 5 clicked, items 2 to 5 all become checked.
            if (isShift && _lastClickedCategoryIndex >= 0)
            {
                int start = Math.Min(_lastClickedCategoryIndex, clickedIndex);
                int end = Math.Max(_lastClickedCategoryIndex, clickedIndex);
                bool newState = !(node.IsChecked ?? false);
                for (int i = start; i <= end; i++)
                {
                    ((CategoryNode)items[i]).IsChecked = newState;
                }
                // The anchor stays unchanged on a Shift-click, so later Shift-clicks still measure
                // from the last plain click.
                _viewModel.SelectedCategory = node;
            }
            else
            {
                node.IsChecked = !(node.IsChecked ?? false);
                _lastClickedCategoryIndex = clickedIndex;
                _viewModel.SelectedCategory = node;
            }

            // The count is refreshed once, after all the toggles.
            _viewModel.UpdateCount();
            // Marking the event handled stops later handlers on the route from processing this
            // click.
            e.Handled = true;
        }

        private void OnTypeClick(object sender, MouseButtonEventArgs e)
        {
            var node = FindTypeContainer(e.OriginalSource as DependencyObject);
            if (node == null) return;

            // Indexes come from the view model's DisplayedTypes, which is the filtered list the
            // user sees.
            var items = _viewModel.DisplayedTypes;
            int clickedIndex = items.IndexOf(node);
            if (clickedIndex < 0) return;

            var keyCombo = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            // This follows the same range rule as categories, but a type click does not change
            // SelectedCategory.
            if (keyCombo && _lastClickedTypeIndex >= 0)
            {
                int start = Math.Min(_lastClickedTypeIndex, clickedIndex);
                int end = Math.Max(_lastClickedTypeIndex, clickedIndex);
                bool newState = !(node.IsChecked ?? false);
                for (int i = start; i <= end; i++)
                {
                    _viewModel.DisplayedTypes[i].IsChecked = newState;
                }
            }
            else
            {
                node.IsChecked = !(node.IsChecked ?? false);
                _lastClickedTypeIndex = clickedIndex;
            }

            _viewModel.UpdateCount();
            e.Handled = true;
        }

        private CategoryNode? FindItemContainer(DependencyObject? source)
        {
            var current = source;
            // The walk stops at categoryList or the tree root, so a click on empty list space
            // returns null and the click is ignored.
            while (current != null && current != categoryList)
            {
                if (current is FrameworkElement fe && fe.DataContext is CategoryNode node)
                    return node;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        private TypeNode? FindTypeContainer(DependencyObject? source)
        {
            var current = source;
            // This mirrors FindItemContainer, but for TypeNode items, and it stops at typeList.
            while (current != null && current != typeList)
            {
                if (current is FrameworkElement fe && fe.DataContext is TypeNode node)
                    return node;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the type anchor is reset, because the search changes the type list and leaves
            // the category list alone.
            if (e.PropertyName == nameof(FilterPlusViewModel.SearchText))
            {
                _lastClickedTypeIndex = -1;
            }
        }
    }
}
