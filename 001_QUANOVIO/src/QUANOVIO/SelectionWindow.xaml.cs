/*
 * Shows a checklist of named element ids in a window, lets the user filter it by search text, tick
 * or untick the visible rows, and hands back the checked ids. The constructor builds one
 * CheckableItem per dictionary entry, subscribes to each item's change notifications, and binds
 * the list to a filterable default view. Search, select-all, deselect-all and shift-click all work
 * on that filtered view, while the counters always count the full list. SelectedIds is filled only
 * when OK is pressed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO;

public partial class SelectionWindow : Window
{
    /// <summary>
    /// Backing list for every entry, whatever the current filter; the filter only hides rows in
    /// viewSource.
    /// </summary>
    private readonly ObservableCollection<CheckableItem> items = [];
    private ICollectionView viewSource;
    /// <summary>
    /// Position in the filtered view of the last plain-clicked row; -1 means there is no anchor for
    /// a shift-click range.
    /// </summary>
    private int lastClickedIndex = -1;
    /// <summary>
    /// While this is true, ItemCheckBox_Click returns at once. It does not stop
    /// OnItemPropertyChanged from refreshing the counters.
    /// </summary>
    private bool isProgrammaticChange;

    /// <summary>
    /// Stays the empty set unless OK is pressed, so a cancelled or closed dialog returns no ids.
    /// </summary>
    public HashSet<ElementId> SelectedIds { get; private set; } = [];

    public SelectionWindow(
        string title,
        Dictionary<ElementId, string> items,
        HashSet<ElementId> preSelected)
    {
        // Must run before the named controls such as titleBlock and itemsList are touched, because
        // it creates them.
        InitializeComponent();

        titleBlock.Text = title;

        // The parameter named items shadows the field, hence this.items below. Ids in preSelected
        // that are not dictionary keys are simply ignored.
        foreach (KeyValuePair<ElementId, string> entry in items)
            this.items.Add(new CheckableItem
            {
                Id = entry.Key,
                Name = entry.Value,
                IsChecked = preSelected.Contains(entry.Key)
            });

        // The handlers are attached after all rows exist, so building the list does not trigger
        // any counter refreshes.
        foreach (CheckableItem item in this.items)
            item.PropertyChanged += OnItemPropertyChanged;

        // The default view is what the filter is applied to and what every bulk action enumerates,
        // so those actions only reach rows that match the search.
        viewSource = CollectionViewSource.GetDefaultView(this.items);
        itemsList.ItemsSource = viewSource;

        UpdateStats();

        // Initialize runs before ForWindow is read, so the first theme lookup sees a prepared
        // ThemeManager.
        ThemeManager.Initialize();
        ApplyWindowTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
    }

    private void ThemeToggle_Click(object sender, RoutedEventArgs e)
    {
        ThemeManager.ToggleWindow(this);
        ApplyWindowTheme(ThemeManager.ForWindow(this));
        ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
    }

    /// <summary>
    /// Each call writes brushes into this window's own resource dictionary under shared keys. The
    /// flag chooses between two fixed tables of key and colour pairs.
    /// </summary>
    private void ApplyWindowTheme(bool d)
    {
        if (d)
        {
            SetWindowBrush(global::Resources.Strings.DefaultTokenBWindowBackground(), global::Resources.Strings.DefaultTokenDarkSurface()); SetWindowBrush(global::Resources.Strings.DefaultTokenABlueAccent(), global::Resources.Strings.DefaultTokenClarityBlueAccent()); SetWindowBrush(global::Resources.Strings.DefaultTokenABtnNeutralHover(), global::Resources.Strings.DefaultTokenClarityBlueAccent()); SetWindowBrush(global::Resources.Strings.DefaultTokenABtnNeutralPress(), global::Resources.Strings.DefaultTokenClarityBlueAccentAlt()); SetWindowBrush(global::Resources.Strings.DefaultTokenBColText(), global::Resources.Strings.DefaultTokenClarityRowHover()); SetWindowBrush(global::Resources.Strings.DefaultTokenAColTextSoft(), global::Resources.Strings.DefaultTokenDarkTextSoft()); SetWindowBrush(global::Resources.Strings.DefaultTokenATextSecondary(), global::Resources.Strings.DefaultTokenDarkTextSoft()); SetWindowBrush(global::Resources.Strings.DefaultTokenAColModel(), global::Resources.Strings.DefaultTokenClarityBlueAccentAlt()); SetWindowBrush(global::Resources.Strings.DefaultTokenATextTertiary(), global::Resources.Strings.DefaultTokenDarkNeutral()); SetWindowBrush(global::Resources.Strings.DefaultTokenBTextMuted(), global::Resources.Strings.DefaultTokenDarkNeutral()); SetWindowBrush(global::Resources.Strings.DefaultTokenBAccentOrange(), global::Resources.Strings.DefaultTokenClarityBlueAccentAlt()); SetWindowBrush(global::Resources.Strings.DefaultTokenBColBtnDark(), global::Resources.Strings.DefaultTokenClarityRowHover()); SetWindowBrush(global::Resources.Strings.DefaultTokenBColBtn(), global::Resources.Strings.DefaultTokenDarkNeutral()); SetWindowBrush(global::Resources.Strings.DefaultTokenBColInput(), global::Resources.Strings.DefaultTokenDarkInput()); SetWindowBrush(global::Resources.Strings.DefaultTokenATextMuted(), global::Resources.Strings.DefaultTokenDarkNeutral()); SetWindowBrush(global::Resources.Strings.DefaultTokenBTextPrimary(), global::Resources.Strings.DefaultTokenClarityBlueAccentAlt()); SetWindowBrush(global::Resources.Strings.DefaultTokenBTextSecondaryColor(), global::Resources.Strings.DefaultTokenDarkTextSecondary()); SetWindowBrush(global::Resources.Strings.DefaultTokenABorder(), global::Resources.Strings.DefaultTokenDarkNeutral()); SetWindowBrush(global::Resources.Strings.DefaultTokenBTextWhite(), global::Resources.Strings.DefaultTokenDarkNeutral());
            return;
        }

        SetWindowBrush(global::Resources.Strings.DefaultTokenBWindowBackground(), global::Resources.Strings.DefaultTokenLight()); SetWindowBrush(global::Resources.Strings.DefaultTokenABlueAccent(), global::Resources.Strings.DefaultTokenBlue()); SetWindowBrush(global::Resources.Strings.DefaultTokenABtnNeutralHover(), global::Resources.Strings.DefaultTokenBlue()); SetWindowBrush(global::Resources.Strings.DefaultTokenABtnNeutralPress(), global::Resources.Strings.DefaultTokenBlue()); SetWindowBrush(global::Resources.Strings.DefaultTokenBColText(), global::Resources.Strings.DefaultTokenAccentHover()); SetWindowBrush(global::Resources.Strings.DefaultTokenAColTextSoft(), global::Resources.Strings.DefaultTokenLightTextSoft()); SetWindowBrush(global::Resources.Strings.DefaultTokenATextSecondary(), global::Resources.Strings.DefaultTokenLightTextSecondary()); SetWindowBrush(global::Resources.Strings.DefaultTokenAColModel(), global::Resources.Strings.DefaultTokenBlue()); SetWindowBrush(global::Resources.Strings.DefaultTokenATextTertiary(), global::Resources.Strings.DefaultTokenLightTextTertiary()); SetWindowBrush(global::Resources.Strings.DefaultTokenBTextMuted(), global::Resources.Strings.DefaultTokenLightNeutral()); SetWindowBrush(global::Resources.Strings.DefaultTokenBAccentOrange(), global::Resources.Strings.DefaultTokenLightAccent()); SetWindowBrush(global::Resources.Strings.DefaultTokenBColBtnDark(), global::Resources.Strings.DefaultTokenLightToggleBg()); SetWindowBrush(global::Resources.Strings.DefaultTokenBColBtn(), global::Resources.Strings.DefaultTokenLightNeutral()); SetWindowBrush(global::Resources.Strings.DefaultTokenBColInput(), global::Resources.Strings.DefaultTokenLightInput()); SetWindowBrush(global::Resources.Strings.DefaultTokenATextMuted(), global::Resources.Strings.DefaultTokenLightTextTertiary()); SetWindowBrush(global::Resources.Strings.DefaultTokenBTextPrimary(), global::Resources.Strings.DefaultTokenLightAccent()); SetWindowBrush(global::Resources.Strings.DefaultTokenBTextSecondaryColor(), global::Resources.Strings.DefaultTokenLightTextSecondaryColor()); SetWindowBrush(global::Resources.Strings.DefaultTokenABorder(), global::Resources.Strings.DefaultTokenLightTextSoft()); SetWindowBrush(global::Resources.Strings.DefaultTokenBTextWhite(), global::Resources.Strings.DefaultTokenLightNeutral());
    }

    /// <summary>
    /// Replaces any existing brush under the key with a new SolidColorBrush. The colour string must
    /// be one ColorConverter can parse.
    /// </summary>
    private void SetWindowBrush(string key, string value)
    {
        Resources[key] = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value));
    }

    private void SearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Both the query and each name are lower-cased, so matching ignores case and looks for a
        // substring anywhere in the name. For example "wall" matches "Basic Wall".
        string searchText = searchBox.Text?.Trim().ToLower() ?? string.Empty;

        // A null filter shows every row again when the box is empty or whitespace.
        viewSource.Filter = string.IsNullOrEmpty(searchText)
            ? null
            : obj => obj is CheckableItem item && item.Name.ToLower().Contains(searchText);

        UpdateStats();
        // The shift-click anchor is an index into the filtered view, so it goes stale whenever the
        // filter changes and is cleared.
        lastClickedIndex = -1;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        isProgrammaticChange = true;

        // Only rows that pass the current filter are changed; hidden rows keep their state.
        foreach (object obj in viewSource)
            if (obj is CheckableItem item)
                item.IsChecked = true;

        isProgrammaticChange = false;
        UpdateStats();
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        isProgrammaticChange = true;

        foreach (object obj in viewSource)
            if (obj is CheckableItem item)
                item.IsChecked = false;

        isProgrammaticChange = false;
        UpdateStats();
    }

    /// <summary>
    /// Reads from the full list, not the view, so checked rows hidden by the search are still
    /// returned.
    /// </summary>
    private void OK_Click(object sender, RoutedEventArgs e)
    {
        SelectedIds = items
            .Where(x => x.IsChecked)
            .Select(x => x.Id)
            .ToHashSet();

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ItemCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (isProgrammaticChange)
            return;

        if (sender is not CheckBox checkBox)
            return;

        if (checkBox.DataContext is not CheckableItem clickedItem)
            return;

        // Takes a snapshot of the visible rows in display order, so indexes match what the user
        // sees. This local list shadows the field.
        List<CheckableItem> items = viewSource.Cast<CheckableItem>().ToList();
        int currentIndex = items.IndexOf(clickedItem);

        // A row that is not in the current view gives -1 and is ignored.
        if (currentIndex < 0)
            return;

        bool shiftPressed = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

        // The checkbox has already toggled itself through binding. The range only ever sets rows
        // to checked and never unchecks them. For example, an anchor at 2 and a shift-click at 5
        // checks rows 2, 3, 4 and 5, whichever way the range runs.
        if (shiftPressed && lastClickedIndex >= 0)
        {
            int min = Math.Min(lastClickedIndex, currentIndex);
            int max = Math.Max(lastClickedIndex, currentIndex);

            isProgrammaticChange = true;

            for (int i = min; i <= max; i++)
                items[i].IsChecked = true;

            isProgrammaticChange = false;
        }

        // Every click, shifted or not, moves the anchor, so a second shift-click extends from the
        // row just clicked.
        lastClickedIndex = currentIndex;
        UpdateStats();
    }

    private void OnItemPropertyChanged(object s, PropertyChangedEventArgs d)
    {
        // Runs for each item change, including each one in a bulk action, so the counters stay
        // current even when a change comes from outside the click handlers.
        if (d.PropertyName == global::Resources.Strings.DefaultIsChecked())
            UpdateStats();
    }

    private void UpdateStats()
    {
        int total = items.Count;
        // Counts over all items, so hidden checked rows still count. The summary reads as
        // selected, then separator, then total, for example 3 of 10.
        int selected = items.Count(x => x.IsChecked);

        // Two variants of the selected-count text are passed to Lang.T, which decides which one is
        // shown.
        matchCountBlock.Text = QUANOVIO.Shared.Lang.T($"{selected}{(global::Resources.Strings.DefaultSelectedSuffix())}", $"{selected}{(global::Resources.Strings.DefaultSelectedSuffixLocalized())}");
        countSummaryBlock.Text = $"{selected}{(global::Resources.Strings.DefaultCountSeparator())}{total}";
    }
}
