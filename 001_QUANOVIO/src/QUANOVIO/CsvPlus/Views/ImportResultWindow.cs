using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using QUANOVIO.Shared;

namespace QUANOVIO.CsvPlus.Views
{
    /// <summary>
    /// Shows what a CSV import did to one category: the types added, the types overwritten and the
    /// warnings, each list under its own heading with its count.
    /// </summary>
    public class ImportResultWindow : Window
    {
        public ImportResultWindow(string categoryLabel, List<string> added, List<string> overwritten, List<string> warnings)
        {
            Title = Lang.T("가져오기 결과", "Import Result") + " - " + categoryLabel;
            Width = 460;
            Height = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var panel = new StackPanel { Margin = new Thickness(12) };
            AddSection(panel, Lang.T("추가된 타입", "Added types"), added);
            AddSection(panel, Lang.T("덮어쓴 타입", "Overwritten types"), overwritten);
            AddSection(panel, Lang.T("경고", "Warnings"), warnings);
            var close = new Button { Content = Lang.T("닫기", "Close"), Width = 80, IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            var root = new DockPanel();
            DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(close);
            root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
        }

        private static void AddSection(Panel panel, string heading, List<string> items)
        {
            items = items ?? new List<string>();
            panel.Children.Add(new TextBlock { Text = heading + " (" + items.Count + ")", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 2) });
            foreach (string item in items)
                panel.Children.Add(new TextBlock { Text = item, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 0, 0, 0) });
        }
    }
}
