/*
 * Shows the active Revit document's warnings in a WPF window: a filterable list of warning groups
 * and, beside it, the occurrences of the selected group with their elements. Revit data is read by
 * posting LoadWarnings to the RevitQueue. The result comes back through the Dispatcher and
 * replaces `groups`, and then RefreshGroupList and RefreshOccurrenceList rebuild both lists from
 * it. The action buttons gather element ids from the selected occurrences, or from the whole
 * group, and post an ElementActions call through the same queue. Export writes every group to a
 * CSV file. The window disposes the queue when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Strings = Resources.Strings;

namespace RevitBridge
{
    /// <summary>Lists the active document's warnings by group and selects / shows / isolates their elements. All Revit-API work runs on the main thread.</summary>
    internal sealed class ElementBrowserWindow : Window
    {
        /// <summary>
        /// Every Revit API call from this window goes through this queue. The window owns it and
        /// disposes it in OnClosed, so nothing can be posted after the window has closed.
        /// </summary>
        private readonly QUANOVIO.Shared.RevitQueue queue;

        /// <summary>
        /// Supplies the window's controls, the title text and the detail line used as a status bar.
        /// It must exist before any control below is created, because every factory call goes
        /// through it.
        /// </summary>
        private readonly global::CheckBoxSelection.MessageDialog dialog;

        private readonly ListBox groupList;

        private readonly ListBox occurrenceList;

        private readonly System.Windows.Controls.TextBox searchBox;

        /// <summary>
        /// Snapshot of the most recent load. It is replaced as a whole, and only on the UI thread
        /// inside the LoadWarnings callback. The `?? new` there means it is never null.
        /// </summary>
        private List<WarningGroup> groups = new List<WarningGroup>();

        public ElementBrowserWindow(QUANOVIO.Shared.RevitQueue revitQueue)
        {
            queue = revitQueue;
            dialog = new global::CheckBoxSelection.MessageDialog(this, Strings.Rt(), Strings.RU(), Strings.Rt(), QUANOVIO.Shared.Lang.T(Strings.Ru(), Strings.RV()), 980.0, 640.0);
            // Three columns: the refresh button in the default column 0, a star spacer, and a
            // fixed 280 px search field in column 2.
            Grid topRow = new Grid
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            };
            topRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            topRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            topRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(280.0)
            });
            Button refreshButton = dialog.CreatePrimaryButton(Strings.Rv() + QUANOVIO.Shared.Lang.T(Strings.RW(), Strings.Rw()), OnRefreshClick, 150.0);
            topRow.Children.Add(refreshButton);
            searchBox = dialog.CreateTextBox();
            searchBox.TextChanged += OnSearchTextChanged;
            // The placeholder wrapper, not the text box itself, is what gets placed in the grid.
            Grid searchField = dialog.WrapWithPlaceholder(searchBox, QUANOVIO.Shared.Lang.T(Strings.RX(), Strings.Rx()));
            Grid.SetColumn(searchField, 2);
            topRow.Children.Add(searchField);
            dialog.AddRow(topRow);
            // Groups and occurrences share the width 2:3 around an 8 px gap. For example, 508 px
            // of row width leaves 500 px, so groups get 200 px and occurrences get 300 px.
            Grid listRow = new Grid();
            listRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(2.0, GridUnitType.Star)
            });
            listRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(8.0)
            });
            listRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(3.0, GridUnitType.Star)
            });
            // Groups are single-select because the occurrence list shows one group at a time.
            // Occurrences are Extended so that several can be passed to one action.
            groupList = dialog.CreateListBox(SelectionMode.Single);
            groupList.SelectionChanged += OnGroupSelectionChanged;
            occurrenceList = dialog.CreateListBox(SelectionMode.Extended);
            occurrenceList.MouseDoubleClick += OnOccurrenceDoubleClick;
            Grid groupCard = CreateListCard(QUANOVIO.Shared.Lang.T(Strings.RY(), Strings.Ry()), groupList);
            Grid occurrenceCard = CreateListCard(QUANOVIO.Shared.Lang.T(Strings.RZ(), Strings.Rz()), occurrenceList);
            Grid.SetColumn(groupCard, 0);
            Grid.SetColumn(occurrenceCard, 2);
            listRow.Children.Add(groupCard);
            listRow.Children.Add(occurrenceCard);
            // fillHeight lets the list row take the vertical space left over by the other rows.
            dialog.AddRow(listRow, fillHeight: true);
            Grid actionRow = new Grid
            {
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            actionRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            actionRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            actionRow.Children.Add(dialog.CreateBodyText(QUANOVIO.Shared.Lang.T(Strings.rA(), Strings.ra()), 11.5));
            StackPanel actionPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };
            Button[] actionButtons = new Button[4]
            {
                dialog.CreateSecondaryButton(QUANOVIO.Shared.Lang.T(Strings.rB(), Strings.rb()), OnSelectClick, 70.0),
                dialog.CreateSecondaryButton(QUANOVIO.Shared.Lang.T(Strings.rC(), Strings.rc()), OnShowClick, 70.0),
                dialog.CreateSecondaryButton(QUANOVIO.Shared.Lang.T(Strings.rD(), Strings.rd()), OnIsolateClick, 70.0),
                dialog.CreateSecondaryButton(QUANOVIO.Shared.Lang.T(Strings.rE(), Strings.re()), OnResetIsolateClick, 70.0)
            };
            // Each action button gets a 6 px left gap so the row of buttons is evenly spaced.
            foreach (Button actionButton in actionButtons)
            {
                actionButton.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
                actionPanel.Children.Add(actionButton);
            }
            Grid.SetColumn(actionPanel, 1);
            actionRow.Children.Add(actionPanel);
            dialog.AddRow(actionRow);
            dialog.AddButtonBar(new Button[2]
            {
                dialog.CreateSecondaryButton(QUANOVIO.Shared.Lang.T(Strings.rF(), Strings.rf()), OnExportClick, 90.0),
                dialog.CreateSecondaryButton(QUANOVIO.Shared.Lang.T(Strings.HD(), Strings.Hd()), OnCloseClick, 70.0)
            });
            // The first load starts only once the window is loaded, not in the constructor.
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>Builds one of the list cards (title + fill-height content) used in the middle row.</summary>
        private Grid CreateListCard(string title, UIElement content)
        {
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1.0, GridUnitType.Star)
            });
            TextBlock textBlock = dialog.CreateBodyText(title, 11.5);
            textBlock.Margin = new Thickness(2.0, 0.0, 0.0, 4.0);
            grid.Children.Add(textBlock);
            Border border = dialog.WrapInCard(content);
            Grid.SetRow(border, 1);
            grid.Children.Add(border);
            return grid;
        }

        /// <summary>
        /// Public so callers outside the window can trigger a reload. The status text is set at
        /// once, while the data arrives later through the queue.
        /// </summary>
        public void RequestRefresh()
        {
            dialog.SetDetail(QUANOVIO.Shared.Lang.T(Strings.rG(), Strings.rg()));
            queue.Post(LoadWarnings);
        }

        /// <summary>A group matches if its description or ANY of its element labels contains the keyword (case-insensitive).</summary>
        private static bool MatchesFilter(WarningGroup group, string keyword)
        {
            // An empty keyword matches every group. RefreshGroupList trims the text first, so a
            // search made only of spaces also shows everything.
            if (keyword.Length == 0)
            {
                return true;
            }
            if (group.Description.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            // Searches the element labels nested inside every occurrence, so a group can match on
            // an element name that its description does not contain.
            return group.Occurrences.Any((WarningOccurrence occurrence) => occurrence.Elements.Any((WarningElement element) => element.Label.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private void RefreshGroupList()
        {
            // The previous selection is kept by object reference. It is restored only if that same
            // group object is still in the filtered result.
            WarningGroup selected = (groupList.SelectedItem as ListBoxItem)?.Tag as WarningGroup;
            string keyword = searchBox.Text.Trim();
            // Clearing the items, and later setting IsSelected, can raise SelectionChanged and so
            // rebuild the occurrence list early. The explicit call at the end brings it into its
            // final state.
            groupList.Items.Clear();
            foreach (WarningGroup group in groups.Where((WarningGroup candidate) => MatchesFilter(candidate, keyword)))
            {
                Grid grid = new Grid
                {
                    Margin = new Thickness(2.0, 4.0, 2.0, 4.0)
                };
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Auto
                });
                TextBlock content = dialog.CreateLabel(group.Description, 12.0);
                Border border = new Border
                {
                    CornerRadius = new CornerRadius(9.0),
                    Padding = new Thickness(8.0, 1.0, 8.0, 2.0),
                    Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = group.Occurrences.Count.ToString(),
                        FontSize = 11.5,
                        FontWeight = FontWeights.SemiBold
                    }
                };
                // SetResourceReference binds the badge colours dynamically, so they follow the
                // resources looked up by these keys.
                border.SetResourceReference(Border.BackgroundProperty, Strings.rH());
                ((TextBlock)border.Child).SetResourceReference(TextBlock.ForegroundProperty, Strings.rh());
                Grid.SetColumn(border, 1);
                grid.Children.Add(content);
                grid.Children.Add(border);
                ListBoxItem listItem = new ListBoxItem
                {
                    Content = grid,
                    Tag = group
                };
                groupList.Items.Add(listItem);
                if (group == selected)
                {
                    listItem.IsSelected = true;
                }
            }
            // When the old group has been filtered out, or none was selected, the first visible
            // group is chosen. An empty result leaves no selection and an empty occurrence list.
            if (groupList.SelectedIndex < 0 && groupList.Items.Count > 0)
            {
                groupList.SelectedIndex = 0;
            }
            RefreshOccurrenceList();
        }

        private void RefreshOccurrenceList()
        {
            // The list is emptied first, so it stays empty when no group is selected.
            occurrenceList.Items.Clear();
            if (!(groupList.SelectedItem is ListBoxItem listBoxItem) || !(listBoxItem.Tag is WarningGroup group))
            {
                return;
            }
            foreach (WarningOccurrence occurrence in group.Occurrences)
            {
                StackPanel panel = new StackPanel
                {
                    Margin = new Thickness(2.0, 3.0, 2.0, 3.0)
                };
                panel.Children.Add(dialog.CreateBodyText(QUANOVIO.Shared.Lang.T(Strings.rI() + occurrence.Occurrence, Strings.ri() + occurrence.Occurrence), 11.0));
                foreach (WarningElement element in occurrence.Elements)
                {
                    TextBlock textBlock = dialog.CreateLabel(element.Label, 12.0);
                    // Keeps each element on one line with an ellipsis, so long labels do not
                    // stretch the item.
                    textBlock.TextWrapping = TextWrapping.NoWrap;
                    textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                    panel.Children.Add(textBlock);
                }
                occurrenceList.Items.Add(new ListBoxItem
                {
                    Content = panel,
                    Tag = occurrence
                });
            }
        }

        /// <summary>
        /// Uses the selected occurrences, or every occurrence of the selected group when none is
        /// selected. It flattens them to element ids and removes duplicates: occurrences with ids
        /// {5,7} and {7,9} give 5, 7, 9.
        /// </summary>
        private List<long> GetSelectedElementIds()
        {
            List<WarningOccurrence> list = occurrenceList.SelectedItems.Cast<ListBoxItem>().Select((ListBoxItem item) => (WarningOccurrence)item.Tag).ToList();
            if (list.Count == 0)
            {
                if (!(groupList.SelectedItem is ListBoxItem listBoxItem) || !(listBoxItem.Tag is WarningGroup group))
                {
                    return new List<long>();
                }
                // The group's own list is only read here, never modified.
                list = group.Occurrences;
            }
            return list.SelectMany((WarningOccurrence occurrence) => occurrence.Elements.Select((WarningElement element) => element.ElementId)).Distinct().ToList();
        }

        /// <summary>
        /// The ids are gathered on the UI thread before posting, so selection changes made while
        /// the action is queued do not affect it. The action returns a count that is used for the
        /// status message.
        /// </summary>
        private void RunAction(Func<UIApplication, IEnumerable<long>, int> action)
        {
            var ids = GetSelectedElementIds();
            // With nothing to act on, only a status message is shown and nothing is posted.
            if (ids.Count <= 0)
            {
                dialog.SetDetail(QUANOVIO.Shared.Lang.T(Strings.rJ(), Strings.rj()));
            }
            else
            {
                queue.Post(delegate (UIApplication app)
                {
                    var result = 0;
                    // Any exception from the action leaves result at 0, which is reported with the
                    // same message as zero affected elements.
                    try
                    {
                        result = action(app, ids);
                    }
                    catch
                    {
                    }
                    // This delegate runs on the queue's side, so the status update has to go back
                    // to the window's Dispatcher thread.
                    Dispatcher.BeginInvoke((Action)delegate
                    {
                        dialog.SetDetail((result <= 0) ? QUANOVIO.Shared.Lang.T(Strings.cBz(), Strings.cbA()) : QUANOVIO.Shared.Lang.T(Strings.bXO() + result + Strings.Tb(), result + Strings.Bij()));
                    });
                });
            }
        }

        private void ExportCsv()
        {
            // With no groups loaded, a message is shown and no save dialog opens.
            if (groups.Count == 0)
            {
                dialog.SetDetail(QUANOVIO.Shared.Lang.T(Strings.rK(), Strings.rk()));
                return;
            }
            // The built-in overwrite prompt is off because Msg.ConfirmOverwrite asks instead,
            // after a file has been picked.
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = Strings.rL(),
                FileName = Strings.rl(),
                OverwritePrompt = false
            };
            if (!saveFileDialog.ShowDialog(this).GetValueOrDefault())
            {
                return;
            }
            if (!QUANOVIO.Shared.Msg.ConfirmOverwrite(this, saveFileDialog.FileName))
            {
                return;
            }
            StringBuilder stringBuilder = new StringBuilder();
            // Header line first, then one line per element of every occurrence in every group,
            // with no search filter applied.
            stringBuilder.AppendLine(QUANOVIO.Shared.Lang.T(Strings.rM(), Strings.rm()));
            foreach (WarningGroup group in groups)
            {
                foreach (WarningOccurrence occurrence in group.Occurrences)
                {
                    // DefaultIfEmpty makes an occurrence without elements still produce one row,
                    // using a placeholder element whose category and name are Strings.p().
                    foreach (WarningElement element in occurrence.Elements.DefaultIfEmpty(new WarningElement
                    {
                        CategoryName = Strings.p(),
                        ElementName = Strings.p()
                    }))
                    {
                        // Only the free-text fields go through EscapeCsv. The occurrence number
                        // and the element id are plain numbers, and an id of 0 is written as
                        // Strings.p() instead of "0".
                        stringBuilder.AppendLine(string.Join(Strings.T(), EscapeCsv(group.Description), occurrence.Occurrence.ToString(), element.ElementId == 0 ? Strings.p() : element.ElementId.ToString(), EscapeCsv(element.CategoryName), EscapeCsv(element.ElementName)));
                    }
                }
            }
            try
            {
                // UTF8Encoding(true) writes a byte-order mark. The whole text is built in memory
                // before this single write. Any I/O error is shown in the detail line instead of
                // being thrown.
                File.WriteAllText(saveFileDialog.FileName, stringBuilder.ToString(), new UTF8Encoding(true));
                dialog.SetDetail(QUANOVIO.Shared.Lang.T(Strings.rN(), Strings.rn()));
            }
            catch (Exception ex)
            {
                dialog.SetDetail(ex.Message);
            }
        }

        /// <summary>
        /// Null becomes Strings.p(). A field containing a comma, double quote, CR or LF is wrapped
        /// in Strings.aF(), and each Strings.aF() inside it is replaced by Strings.rO(). Any other
        /// field is returned unchanged.
        /// </summary>
        private static string EscapeCsv(string field)
        {
            field = field ?? Strings.p();
            if (field.IndexOfAny(new char[4]
            {
                ',',
                '"',
                '\n',
                '\r'
            }) < 0)
            {
                return field;
            }
            return Strings.aF() + field.Replace(Strings.aF(), Strings.rO()) + Strings.aF();
        }

        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            RequestRefresh();
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshGroupList();
        }

        private void OnGroupSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshOccurrenceList();
        }

        private void OnOccurrenceDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click does the same as the Show button, acting on the current occurrence
            // selection.
            RunAction(QUANOVIO.Shared.ElementActions.Show);
        }

        private void OnSelectClick(object sender, RoutedEventArgs e)
        {
            RunAction(QUANOVIO.Shared.ElementActions.Select);
        }

        private void OnShowClick(object sender, RoutedEventArgs e)
        {
            RunAction(QUANOVIO.Shared.ElementActions.Show);
        }

        private void OnIsolateClick(object sender, RoutedEventArgs e)
        {
            RunAction(QUANOVIO.Shared.ElementActions.Isolate);
        }

        private void OnResetIsolateClick(object sender, RoutedEventArgs e)
        {
            // Reset needs no element ids, so it is posted directly, without RunAction and without
            // a status message.
            queue.Post(QUANOVIO.Shared.ElementActions.ResetIsolate);
        }

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            ExportCsv();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RequestRefresh();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // The window owns the queue, so closing it ends all further Revit work from this
            // window.
            queue.Dispose();
        }

        /// <summary>
        /// Runs through the queue with the UIApplication. With no active document, or if collecting
        /// throws, list stays null and the UI receives an empty group list.
        /// </summary>
        private void LoadWarnings(UIApplication app)
        {
            Autodesk.Revit.DB.Document document = app.ActiveUIDocument?.Document;
            List<WarningGroup> list = null;
            // The title stays Strings.p() unless a document is found, and the title line below
            // adds the document title only when it is non-empty.
            string title = Strings.p();
            try
            {
                if ((object)document != null)
                {
                    list = WarningCollector.Collect(document);
                    title = document.Title;
                }
            }
            catch
            {
            }
            // Every UI change is marshalled back to the Dispatcher thread. `groups` is assigned
            // only here, so the UI handlers never see it change while they run.
            Dispatcher.BeginInvoke((Action)delegate
            {
                groups = list ?? new List<WarningGroup>();
                dialog.TitleText.Text = Strings.ady() + ((title.Length > 0) ? (Strings.Bzb() + title) : Strings.p());
                RefreshGroupList();
                // Total occurrence count across all groups: groups with 3 and 2 occurrences give 5
                // occurrences in 2 groups.
                var occurrenceCount = groups.Sum((WarningGroup group) => group.Occurrences.Count);
                // Three outcomes: no document, a document without warnings (count 0), or a summary
                // of the occurrence and group counts.
                dialog.SetDetail(((object)document != null) ? ((occurrenceCount != 0) ? QUANOVIO.Shared.Lang.T(Strings.rI() + occurrenceCount + Strings.cba() + groups.Count + Strings.cbB(), occurrenceCount + Strings.cbb() + groups.Count + Strings.cbC()) : QUANOVIO.Shared.Lang.T(Strings.cbc(), Strings.cbD())) : QUANOVIO.Shared.Lang.T(Strings.anV(), Strings.cbd()));
            });
        }
    }
}
