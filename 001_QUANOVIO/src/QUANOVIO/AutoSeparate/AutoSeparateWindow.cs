using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoSeparate;

// The Auto Separate window: pick the parameter, check the values (one output file each), choose the output
// folder and start. Every model read and the separation run in WorksetSeparatorHandler through the event.
public class AutoSeparateWindow : Window
{
    private readonly ExternalEvent separateEvent;
    private readonly WorksetSeparatorHandler handler;
    private readonly ComboBox paramCombo = new ComboBox { DisplayMemberPath = "Display", Margin = new Thickness(0, 0, 0, 6) };
    private readonly ListBox valueList = new ListBox { Height = 260 };
    private readonly TextBox folderBox = new TextBox { Margin = new Thickness(0, 6, 0, 6) };
    private readonly CheckBox purgeCheck = new CheckBox { Content = Lang.T("Purge after separating", "분리 후 정리"), IsChecked = true };
    private readonly Button startButton = new Button { Content = Lang.T("Separate", "분리"), Width = 100, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly ObservableCollection<ValueItem> values = new ObservableCollection<ValueItem>();

    public AutoSeparateWindow(UIApplication uiApp, ExternalEvent separateEvent, WorksetSeparatorHandler handler)
    {
        this.separateEvent = separateEvent;
        this.handler = handler;
        Title = "Auto Separate";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The command only opens the window for a saved model, so its folder is the default output.
        folderBox.Text = Path.GetDirectoryName(uiApp.ActiveUIDocument.Document.PathName);

        var item = new FrameworkElementFactory(typeof(CheckBox));
        item.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding("Selected"));
        item.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("Display"));
        valueList.ItemTemplate = new DataTemplate { VisualTree = item };
        valueList.ItemsSource = values;

        var root = new StackPanel { Margin = new Thickness(10) };
        root.Children.Add(paramCombo);
        root.Children.Add(valueList);
        root.Children.Add(folderBox);
        root.Children.Add(purgeCheck);
        root.Children.Add(startButton);
        root.Children.Add(status);
        Content = root;

        handler.OnParamsLoaded = list => Dispatcher.Invoke(() => { paramCombo.ItemsSource = list; });
        handler.OnValuesLoaded = (list, none) => Dispatcher.Invoke(() =>
        {
            values.Clear();
            foreach (ValueItem v in list) values.Add(v);
            status.Text = none > 0 ? Lang.T(none + " element(s) have no value.", "값 없는 요소 " + none + "개") : "";
        });
        handler.OnStatusUpdate = msg => Dispatcher.Invoke(() => status.Text = msg);
        handler.OnGroupDone = msg => Dispatcher.Invoke(() => status.Text = msg);
        handler.OnComplete = () => Dispatcher.Invoke(() => { startButton.IsEnabled = true; status.Text = Lang.T(handler.MadeCount + " file(s) made.", handler.MadeCount + "개 파일 생성"); });
        handler.OnError = msg => Dispatcher.Invoke(() => { startButton.IsEnabled = true; status.Text = msg; });

        paramCombo.SelectionChanged += (s, e) => Request(HandlerRequest.LoadValues, paramCombo.SelectedItem as ParamChoice);
        startButton.Click += (s, e) => Start();
        Loaded += (s, e) => Request(HandlerRequest.LoadParams, null);
    }

    private void Request(HandlerRequest request, ParamChoice pick)
    {
        if (request == HandlerRequest.LoadValues) handler.ValueParam = pick;
        handler.Request = request;
        separateEvent.Raise();
    }

    private void Start()
    {
        var pick = paramCombo.SelectedItem as ParamChoice;
        List<ValueItem> chosen = values.Where(v => v.Selected).ToList();
        if (pick == null || chosen.Count == 0 || string.IsNullOrWhiteSpace(folderBox.Text)) return;
        // One output file per checked value, named after it.
        handler.Settings = new SeparateSettings
        {
            OutputFolder = folderBox.Text.Trim(),
            ParamName = pick.Name,
            ParamIsBuiltIn = pick.IsBuiltIn,
            ParamBip = pick.BuiltInParameterId,
            PurgeOnSeparate = purgeCheck.IsChecked == true,
            Groups = chosen.Select(v => new OutputGroup { Name = v.Value, Values = new ObservableCollection<ValueItem> { v } }).ToList(),
            AssignedValues = new HashSet<string>(chosen.Select(v => v.Value))
        };
        startButton.IsEnabled = false;
        Request(HandlerRequest.StartSeparation, pick);
    }
}
