/*
 * Records filter ids per document and shows a modal dialog for picking several items, plus a
 * stateless helper of selectors used by the duplicate search. RecordIssue loads the stored id list
 * for the document's key into the shared documentFilterCache before checking it, and writes it
 * back only when an id is new. ShowPickDialog wraps each item in a row with a label and tag and
 * binds the rows to check boxes. A search box narrows the visible rows, while the ticked result is
 * read from the full row list. DelegateCache maps entries and pairs to the names, scores and
 * labels that callers sort and display by.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO
{
    public partial class FilterCreationHandler : IExternalEventHandler
    {
        /// <summary>
        /// Adds a filter that this tool made or reused to the document's stored list, so that the
        /// purge and merge commands treat it as the tool's own.
        /// </summary>
        private void RecordIssue(Document doc, ElementId filterId)
        {
            string docKey = GetDocumentKey(doc);
            // Loading comes before the lookup so that the check and the add both work on the
            // stored list for this key.
            LoadStoredIds(doc, docKey);
            // A filter that is already recorded returns without saving, so repeated calls neither
            // duplicate the id nor rewrite storage.
            if (documentFilterCache[docKey].Contains(filterId)) return;
            documentFilterCache[docKey].Add(filterId);
            SaveStoredIds(doc, docKey);
        }

        /// <summary>
        /// A modal list of check boxes, one per item, with a name search. Returns the ticked items
        /// in list order, or null when the dialog is cancelled.
        /// </summary>
        private List<T>? ShowPickDialog<T>(string title, string message, List<T> items, Func<T, string> label,
            string note, bool checkAll)
        {
            // All rows start with the same tick, set by checkAll. Tag keeps the original item so
            // the result can be cast back to T.
            List<PickRow> rows = items.Select(i => new PickRow { Name = label(i), Tag = i, IsChecked = checkAll }).ToList();
            var window = new Window
            {
                Title = title,
                Width = 520,
                Height = 560,
                Owner = ParentWindow,
                WindowStartupLocation = ParentWindow != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Background = ToBrush(ThemeManager.WinBg)
            };
            var root = new DockPanel { Margin = new Thickness(16) };
            var top = new StackPanel();
            top.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            if (!string.IsNullOrEmpty(note))
                top.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Foreground = ToBrush(ThemeManager.TextMuted), Margin = new Thickness(0, 0, 0, 8) });
            TextBox search = CreateTextBox();
            search.Margin = new Thickness(0, 0, 0, 8);
            top.Children.Add(search);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            Button ok = CreateButton(Lang.T("확인", "OK"), ThemeManager.PrimaryBg, ThemeManager.PanelBg);
            Button cancel = CreateButton(Lang.T("취소", "Cancel"), ThemeManager.Border, ThemeManager.Text);
            cancel.Margin = new Thickness(8, 0, 0, 0);
            // Setting DialogResult closes the modal window. Closing it any other way makes
            // ShowDialog return false, which is treated as a cancel.
            ok.Click += (s, e) => window.DialogResult = true;
            cancel.Click += (s, e) => window.DialogResult = false;
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);

            var template = new DataTemplate(typeof(PickRow));
            var box = new FrameworkElementFactory(typeof(CheckBox));
            // The two-way binding writes each tick back into its PickRow, and the result is read
            // from those rows.
            box.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(nameof(PickRow.IsChecked)) { Mode = BindingMode.TwoWay });
            box.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(nameof(PickRow.Name)));
            template.VisualTree = box;
            var list = new ListBox { ItemsSource = rows, ItemTemplate = template };
            // The search swaps in a new list of the same PickRow objects, so hidden rows keep
            // their tick and are still returned. For example, with Walls and Doors both ticked,
            // typing "wa" shows only Walls, yet OK still returns both.
            search.TextChanged += (s, e) => list.ItemsSource = rows
                .Where(r => (r.Name ?? "").IndexOf(search.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            root.Children.Add(list);

            window.Content = root;
            if (window.ShowDialog() != true) return null;
            // The result keeps the order of the input items, whatever the search currently shows.
            return rows.Where(r => r.IsChecked).Select(r => (T)r.Tag).ToList();
        }

        /// <summary>
        /// The keys and labels that the duplicate search sorts and lists entries by.
        /// </summary>
        private sealed class DelegateCache
        {
            /// <summary>
            /// The class holds no fields, so this one instance serves every caller.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();

            public long KeepLong(long id) => id;

            /// <summary>An entry whose rules can't be described takes no part in key grouping.</summary>
            public bool IsUnexcluded(FilterEntry entry) => entry.targetLabel == null;

            /// <summary>The shortest name is kept, so "Walls" is kept over "Walls 2".</summary>
            public int ScoreNameMatch(FilterEntry entry) => (entry.filterElement.Name ?? "").Length;

            public string ElementNameText(FilterEntry entry) => entry.filterElement.Name;
            public string ElementNameValue(FilterEntry entry) => entry.filterElement.Name;
            public string ElementCaptionText(FilterEntry entry) => entry.filterElement.Name;
            public string ElementTitleText(FilterEntry entry) => entry.filterElement.Name;

            public string ParameterCategoryText(DuplicatePair pair) => pair.sourceName;
            public string ParameterNameText(DuplicatePair pair) => pair.targetName;

            /// <summary>
            /// The target name comes first. For example, targetName "Walls 2" and sourceName
            /// "Walls" give "Walls 2 → Walls".
            /// </summary>
            public string BuildParameterLabel(DuplicatePair pair) => pair.targetName + " → " + pair.sourceName;
        }
    }
}
