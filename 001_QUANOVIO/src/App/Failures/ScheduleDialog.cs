using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using CheckBoxSelection;
using QUANOVIO.Shared;

namespace App.Failures;

/// <summary>
/// Lists every schedule with its file count. Checked schedules are included;
/// the names of the unchecked ones are returned when the dialog closes with OK.
/// </summary>
internal sealed class ScheduleDialog : Window
{
    private readonly List<FileItem> rows;
    private readonly TextBlock statusText;

    /// <summary>
    /// Schedule names left unchecked when the form closed with OK. Only set when the
    /// window's DialogResult is true.
    /// </summary>
    public HashSet<string> Skipped { get; private set; }

    /// <param name="counts">File count per schedule name.</param>
    /// <param name="skipped">Schedule names to start unchecked.</param>
    /// <param name="totalSchedules">How many schedules the document has in total.</param>
    /// <param name="title">Title of the dialog.</param>
    public ScheduleDialog(
        Dictionary<string, int> counts,
        ICollection<string> skipped,
        int totalSchedules,
        string title = "Schedule Plus")
    {
        var dialog = new MessageDialog(this,
               title,
               "Export",
               Lang.T("Choose which schedules to export.", "Wähle, welche Listen exportiert werden."),
               Lang.T($"Export all {totalSchedules} schedule(s) to sheets", $"{totalSchedules} Datei(en)"),
               440, 560);

        // Rows are sorted by name ignoring case under the current culture. A null skipped list
        // starts every row checked. IsChecked is set here before any handler is attached, so these
        // initial values raise no status updates.
        rows = [.. counts
            .OrderBy(kvp => kvp.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(kvp => new FileItem
            {
                Name = kvp.Key,
                Files = kvp.Value,
                IsChecked = skipped == null || !skipped.Contains(kvp.Key),
            })];

        // Header row: Include all / Skip all quick toggles on the left, status at the right
        var headerPanel = new Grid { Margin = new Thickness(0, 4, 0, 6) };
        headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The two Auto columns hold the buttons. The star column takes the remaining width, so the
        // right-aligned status sits at the far edge.
        headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // These buttons change only the model. The checkboxes follow through the IsChecked binding
        // and change notification.
        var includeAllButton = dialog.CreateSecondaryButton(Lang.T("Include all", "Alle einbeziehen"), (s, e) => { foreach (var row in rows) row.IsChecked = true; }, 80);
        var skipAllButton = dialog.CreateSecondaryButton(Lang.T("Skip all", "Alle überspringen"), (s, e) => { foreach (var row in rows) row.IsChecked = false; }, 80);
        includeAllButton.Height = skipAllButton.Height = 28;
        skipAllButton.Margin = new Thickness(6, 0, 0, 0);
        // This must be assigned before UpdateStatus runs or any row handler is attached, since
        // UpdateStatus writes to it.
        statusText = dialog.CreateBodyText("-/- left to convert", 12);
        statusText.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(skipAllButton, 1);
        Grid.SetColumn(statusText, 2);
        headerPanel.Children.Add(includeAllButton);
        headerPanel.Children.Add(skipAllButton);
        headerPanel.Children.Add(statusText);
        dialog.AddRow(headerPanel, false);

        var scheduleList = dialog.CreateListBox(SelectionMode.Extended);
        var rowTemplate = new FrameworkElementFactory(typeof(Grid));
        var cCheck = new FrameworkElementFactory(typeof(ColumnDefinition)); cCheck.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
        var cName = new FrameworkElementFactory(typeof(ColumnDefinition)); cName.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
        var cFiles = new FrameworkElementFactory(typeof(ColumnDefinition)); cFiles.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
        rowTemplate.AppendChild(cCheck); rowTemplate.AppendChild(cName); rowTemplate.AppendChild(cFiles);
        rowTemplate.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 6, 3));

        var check = new FrameworkElementFactory(typeof(CheckBox));
        // The TwoWay binding with the PropertyChanged trigger writes the click to FileItem at
        // once, so the status count updates without waiting for focus to leave the checkbox.
        check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(FileItem.IsChecked)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        check.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        rowTemplate.AppendChild(check);

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(FileItem.Name)) { Mode = BindingMode.OneWay });
        name.SetValue(Grid.ColumnProperty, 1);
        name.SetValue(TextBlock.FontSizeProperty, 12.5);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        name.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.ControlTextBrushKey);
        rowTemplate.AppendChild(name);

        var files = new FrameworkElementFactory(typeof(TextBlock));
        files.SetBinding(TextBlock.TextProperty, new Binding(nameof(FileItem.FilesText)) { Mode = BindingMode.OneWay });
        files.SetValue(Grid.ColumnProperty, 2);
        files.SetValue(TextBlock.FontSizeProperty, 11.5);
        files.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        files.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.GrayTextBrushKey);
        rowTemplate.AppendChild(files);

        scheduleList.ItemTemplate = new DataTemplate { VisualTree = rowTemplate };
        scheduleList.ItemsSource = rows;

        var border = dialog.WrapInCard(scheduleList, null);
        dialog.AddRow(border, true);
        // Skipped is built with an ordinal comparer, whatever comparer the passed-in skipped
        // collection used. Cancel leaves Skipped unassigned.
        dialog.AddButtonBar(new[] {
            dialog.CreatePrimaryButton(Lang.T("OK", "OK"), (s, e) => { Skipped = new HashSet<string>(rows.Where(r => !r.IsChecked).Select(r => r.Name), StringComparer.Ordinal); DialogResult = true; }, 90),
            dialog.CreateSecondaryButton(Lang.T("Cancel", "Abbrechen"), (s, e) => DialogResult = false, 80)
        });

        // Each toggle recounts all rows. With n rows, "Include all" flipping k of them recounts k
        // times, each over n rows.
        foreach (var row in rows)
            row.PropertyChanged += (s, e) => UpdateStatus();

        // Needed once because the initial IsChecked values were set before the handlers above
        // existed.
        UpdateStatus();
    }

    /// <summary>
    /// Updates the checked/total count from checkbox state. Called once from the
    /// constructor and again on every checkbox toggle.
    /// </summary>
    private void UpdateStatus()
    {
        // The count is of checked rows. For example, 5 rows with 3 checked show "3/5".
        int converted = rows.Count(r => r.IsChecked);
        statusText.Text = Lang.T($"{converted}/{rows.Count} left to convert", $"Verbleibend zu konvertieren: {converted}/{rows.Count}");
    }

    /// <summary>
    /// One row of the list: a schedule name plus its file count and
    /// the include state. Implements INotifyPropertyChanged for WPF data binding.
    /// </summary>
    internal sealed class FileItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool isChecked;

        /// <summary>Schedule name, as shown in the list.</summary>
        public string Name { get; set; }

        /// <summary>How many files this schedule generates.</summary>
        public int Files { get; set; }

        /// <summary>Display string for the Files column.</summary>
        public string FilesText => Lang.T($"{Files} file(s)", $"{Files} Datei(en)");

        /// <summary>Whether this schedule is included.</summary>
        public bool IsChecked
        {
            get => isChecked;
            // The equality guard raises PropertyChanged only on a real change, so "Include all" on
            // already-checked rows triggers no status recount.
            set { if (isChecked == value) return; isChecked = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked))); }
        }

        /// <summary>WPF change notification.</summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
