using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using QUANOVIO.AutoDetach.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoDetach.Views;

/// <summary>
/// The IFC export panel of Auto Detach: the models to export, the output folder and the parameter to split by.
/// Export hands the checked models to IfcExportHandler one at a time; each finished file raises the next.
/// </summary>
public class IfcExportPanel : UserControl
{
    /// <summary>Filled by App from the active model before the window is built.</summary>
    public static List<string> ParamNames { get; set; } = new List<string>();

    private readonly IfcExportHandler handler = new IfcExportHandler();
    private readonly ExternalEvent exportEvent;
    private readonly ObservableCollection<IfcFileRow> rows = new ObservableCollection<IfcFileRow>();
    private readonly TextBox folderBox = new TextBox { Height = 24, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox splitCombo = new ComboBox { IsEditable = true, Width = 180, Margin = new Thickness(8, 0, 0, 0) };
    private readonly Button exportButton = new Button { Content = "IFC", Width = 90, Height = 26, Margin = new Thickness(8, 0, 0, 0) };
    private Queue<IfcFileRow> pending = new Queue<IfcFileRow>();
    private IfcFileRow current;

    public IfcExportPanel()
    {
        exportEvent = SafeEvent.Create(handler);
        splitCombo.ItemsSource = ParamNames;

        var grid = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = false, Height = 140, HeadersVisibility = DataGridHeadersVisibility.Column };
        grid.Columns.Add(new DataGridCheckBoxColumn { Binding = new Binding("IsSelected") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 32 });
        grid.Columns.Add(new DataGridTextColumn { Header = "File", Binding = new Binding("FileName"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding("Status"), IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "Detail", Binding = new Binding("Detail"), IsReadOnly = true });

        var add = new Button { Content = "+", Width = 32, Height = 26 };
        add.Click += (s, e) =>
        {
            var dlg = new OpenFileDialog { Multiselect = true, Filter = "Revit (*.rvt)|*.rvt" };
            if (dlg.ShowDialog() != true) return;
            foreach (string f in dlg.FileNames.Where(f => rows.All(r => r.Path != f))) rows.Add(new IfcFileRow { Path = f });
        };
        exportButton.Click += (s, e) => Start();

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        bar.Children.Add(add);
        bar.Children.Add(splitCombo);
        bar.Children.Add(exportButton);
        var root = new StackPanel();
        root.Children.Add(folderBox);
        root.Children.Add(grid);
        root.Children.Add(bar);
        Content = root;

        handler.OnFileDone = (ok, message, path) => Dispatcher.Invoke(() =>
        {
            if (current != null) { current.Status = message; current.Detail = path; }
            Next();
        });
    }

    private void Start()
    {
        pending = new Queue<IfcFileRow>(rows.Where(r => r.IsSelected));
        if (pending.Count == 0) return;
        exportButton.IsEnabled = false;
        Next();
    }

    private void Next()
    {
        if (pending.Count == 0) { current = null; exportButton.IsEnabled = true; return; }
        current = pending.Dequeue();
        string split = splitCombo.Text?.Trim();
        // The saved settings (IFC version, mode, linked files, exclusions), with this panel's folder and split parameter:
        // an empty folder exports beside each model; a split parameter splits every export by its values.
        var settings = IfcExportSettings.Load();
        settings.OutputFolder = folderBox.Text?.Trim();
        settings.SplitParam = split;
        settings.AlwaysSplit = !string.IsNullOrEmpty(split);
        handler.Settings = settings;
        handler.FilePath = current.Path;
        exportEvent.Raise();
    }
}
