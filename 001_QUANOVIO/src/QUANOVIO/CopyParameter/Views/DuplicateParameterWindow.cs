using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.UI;
using App.Failures;
using QUANOVIO.CopyParameter.Services;
using QUANOVIO.Shared;

namespace QUANOVIO.CopyParameter.Views
{
    /// <summary>
    /// Lists the project's parameter definitions that share a name (all of them with includeSingles) and removes the
    /// checked ones: their values go first to the unchecked definition of the same name, then the checked definitions
    /// are deleted. Every model read and write is handed to post, which runs it on Revit's thread.
    /// </summary>
    public class DuplicateParameterWindow : Window
    {
        private readonly Action<Action<UIApplication>> post;
        private readonly bool includeSingles;
        private readonly DataGrid grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column };
        private readonly CheckBox copyCheck = new CheckBox { Content = Lang.T("값 옮기기", "Copy values"), IsChecked = true, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly CheckBox replaceCheck = new CheckBox { Content = Lang.T("기존 값 덮어쓰기", "Replace existing values"), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock status = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        private List<DupParamRow> rows = new List<DupParamRow>();

        public DuplicateParameterWindow(Action<Action<UIApplication>> post, bool includeSingles)
        {
            this.post = post;
            this.includeSingles = includeSingles;
            Title = Lang.T("중복 매개변수", "Duplicate parameters");
            Width = 720;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            grid.Columns.Add(new DataGridCheckBoxColumn { Binding = new Binding("On") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 36 });
            foreach (var c in new[] { "Name", "Group", "Kind", "Bind", "ValuesText" })
                grid.Columns.Add(new DataGridTextColumn { Header = c, Binding = new Binding(c), IsReadOnly = true });

            var refresh = new Button { Content = Lang.T("새로 고침", "Refresh"), Width = 90, Margin = new Thickness(0, 0, 8, 0) };
            var apply = new Button { Content = Lang.T("정리", "Remove checked"), Width = 120 };
            refresh.Click += (s, e) => Scan();
            apply.Click += (s, e) => Apply();

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            bar.Children.Add(copyCheck);
            bar.Children.Add(replaceCheck);
            bar.Children.Add(refresh);
            bar.Children.Add(apply);
            var bottom = new StackPanel();
            bottom.Children.Add(bar);
            bottom.Children.Add(status);
            var root = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            root.Children.Add(grid);
            Content = root;
            Loaded += (s, e) => Scan();
        }

        private void Scan()
        {
            post(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument?.Document;
                var found = doc == null ? new List<DupParamRow>() : DuplicateScanner.BuildDuplicateRows(doc, includeSingles);
                Dispatcher.Invoke(() => { rows = found; grid.ItemsSource = rows; });
            });
        }

        private void Apply()
        {
            // Each checked row is paired with the first unchecked row of its name group, which keeps the values.
            var pairs = rows.Where(r => r.On).Select(r => new DuplicateScanner.RowPair
            {
                Source = r,
                Target = rows.FirstOrDefault(t => t.Band == r.Band && !t.On)
            }).ToList();
            if (pairs.Count == 0) return;
            bool overwrite = copyCheck.IsChecked == true;
            bool replace = replaceCheck.IsChecked == true;
            post(uiApp =>
            {
                var doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null) return;
                int deleted, copied, skipped;
                string note = DuplicateScanner.ApplyCopy(doc, pairs, overwrite, replace, out deleted, out copied, out skipped);
                var found = DuplicateScanner.BuildDuplicateRows(doc, includeSingles);
                Dispatcher.Invoke(() =>
                {
                    rows = found;
                    grid.ItemsSource = rows;
                    status.Text = Lang.T("삭제 " + deleted + ", 복사 " + copied + ", 건너뜀 " + skipped, "Deleted " + deleted + ", copied " + copied + ", skipped " + skipped)
                        + (note == null ? "" : "\n" + note);
                });
            });
        }
    }
}
