/*
 * Builds the group page of the background settings panel and keeps its grouped, checkable list in
 * step with the current scene. RebuildCounts tallies the scene's parts by name and then by
 * description, and RebuildList turns those tallies, the search text and the linkedNames selection
 * into expandable group headers with item rows. The check helpers edit linkedNames and then
 * rebuild the list. GetSelectedIndices maps the selection back to part indices, and
 * StartProcessing validates the settings card, copies its values into a SceneLoader and runs it on
 * a background task. nestedCounts, linkedNames and seenNames are shared by all of these, so the
 * list reflects a new scene only after RebuildCounts has run.
 */
using Resources;
using QUANOVIO.Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace App.Geometry
{
    internal sealed partial class BackgroundSettingsPanel
    {
        /// <summary>
        /// Creates every control of the page once and stores the ones other methods read or update
        /// later (detailBlock, searchBox, optionsPanel, the check boxes, the text boxes,
        /// detailBorder and captionBlock) in fields. It must run before RebuildCounts, RebuildList
        /// or StartProcessing, because those methods dereference these fields without null checks.
        /// </summary>
        private UIElement BuildGroupPage()
        {
            var page = new Grid();
            // Three rows: an auto-sized header, the scrolling group list that takes the remaining
            // height, and the auto-sized settings card at the bottom.
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // MinHeight keeps at least 120 units of list visible when the settings card below
            // grows tall.
            page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 });
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var headerPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            var titleRow = new Grid();
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleRow.Children.Add(CreateHeading(Lang.T(Strings.COi(), Strings.aZg())));
            // Right-hand label in the title row. RebuildList overwrites its text with the number
            // of selected parts after every rebuild.
            detailBlock = new TextBlock
            {
                Foreground = ToBrush(accentColor),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
            };
            Grid.SetColumn(detailBlock, 1);
            titleRow.Children.Add(detailBlock);
            headerPanel.Children.Add(titleRow);
            var searchRow = new Grid();
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Each keystroke raises OnFilterChanged. RebuildList and SetVisibleChecked read this
            // text again, trimmed, rather than caching it.
            searchBox = CreateTextBox(Strings.p(), double.NaN);
            searchBox.Margin = new Thickness(0, 0, 6, 0);
            searchBox.ToolTip = Lang.T(Strings.COJ(), Strings.COj());
            searchBox.TextChanged += OnFilterChanged;
            searchRow.Children.Add(searchBox);
            var checkAllButton = CreateButton(
                Lang.T(Strings.COK(), Strings.BVs()),
                delegate { CheckAll(); },
                false,
                null
            );
            Grid.SetColumn(checkAllButton, 1);
            searchRow.Children.Add(checkAllButton);
            var uncheckAllButton = CreateButton(
                Lang.T(Strings.COk(), Strings.Ef()),
                delegate { UncheckAll(); },
                false,
                null
            );
            uncheckAllButton.Margin = new Thickness(0);
            Grid.SetColumn(uncheckAllButton, 2);
            searchRow.Children.Add(uncheckAllButton);
            headerPanel.Children.Add(searchRow);
            page.Children.Add(headerPanel);

            // Empty container that RebuildList clears and refills. The ScrollViewer below disables
            // horizontal scrolling so that long names are trimmed with an ellipsis instead of
            // widening the list.
            optionsPanel = new StackPanel();
            var listBorder = new Border
            {
                Background = ToBrush(cardBackground),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4),
            };
            listBorder.Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = scrollPadding,
                Content = optionsPanel,
            };
            Grid.SetRow(listBorder, 1);
            page.Children.Add(listBorder);

            var settingsPanel = new StackPanel();
            settingsPanel.Children.Add(
                new TextBlock
                {
                    Text = Lang.T(Strings.COL(), Strings.COl()),
                    Foreground = ToBrush(detailForeground),
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 6),
                }
            );
            // Its checked state becomes loader.AllowExact in StartProcessing. It starts checked.
            hiddenCheck = CreateCheckBox(Lang.T(Strings.COM(), Strings.COm()), true);
            settingsPanel.Children.Add(hiddenCheck);
            var rangeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // Created directly with string content, not through CreateCheckBox, so the label stays
            // on one line beside the two small boxes. Its state becomes loader.RangeEnabled.
            autoSaveCheck = new CheckBox
            {
                Content = Lang.T(Strings.CON(), Strings.COn()),
                IsChecked = true,
                Foreground = ToBrush(textColor),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            rangeRow.Children.Add(autoSaveCheck);
            // Read by StartProcessing as the lower bound (MinScore), parsed with the invariant
            // culture. valueBox supplies the upper bound.
            pathBox = CreateTextBox(Strings.aTX(), 46);
            pathBox.Margin = new Thickness(8, 0, 0, 0);
            pathBox.HorizontalContentAlignment = HorizontalAlignment.Center;
            valueBox = CreateTextBox(Strings.COO(), 46);
            valueBox.HorizontalContentAlignment = HorizontalAlignment.Center;
            rangeRow.Children.Add(pathBox);
            rangeRow.Children.Add(
                new TextBlock
                {
                    Text = Strings.COo(),
                    Foreground = ToBrush(detailForeground),
                    VerticalAlignment = VerticalAlignment.Center,
                }
            );
            rangeRow.Children.Add(valueBox);
            rangeRow.Children.Add(
                new TextBlock
                {
                    Text = Strings.COP(),
                    Foreground = ToBrush(detailForeground),
                    VerticalAlignment = VerticalAlignment.Center,
                }
            );
            settingsPanel.Children.Add(rangeRow);
            var rangeCaption = CreateCaption(Lang.T(Strings.COp(), Strings.COQ()));
            rangeCaption.Margin = new Thickness(22, 3, 0, 0);
            settingsPanel.Children.Add(rangeCaption);
            // Starts unchecked. StartProcessing copies it into loader.IncludeHidden.
            compactCheck = CreateCheckBox(Lang.T(Strings.COq(), Strings.COR()), false);
            compactCheck.Margin = new Thickness(0, 8, 0, 0);
            settingsPanel.Children.Add(compactCheck);
            // Decides whether RebuildCounts and GetSelectedIndices take every part or only parts
            // whose source IsHidden.
            logCheck = CreateCheckBox(Lang.T(Strings.COr(), Strings.COS()), true);
            logCheck.Margin = new Thickness(0, 8, 0, 0);
            logCheck.Click += OnRefreshClick;
            // The box is placed on the page only when SceneManager.HasRevit is true. It still
            // exists and keeps its initial checked state otherwise, so without Revit every part is
            // counted.
            if (SceneManager.HasRevit)
                settingsPanel.Children.Add(logCheck);
            var thresholdRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0),
                ToolTip = Lang.T(Strings.COs(), Strings.COT()),
            };
            thresholdRow.Children.Add(
                new TextBlock
                {
                    Text = Lang.T(Strings.COt(), Strings.COU()),
                    Foreground = ToBrush(textColor),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            );
            // Starts with the text ProjUnits.LenMm produces for 5. StartProcessing parses it back
            // with ProjUnits.TryParseLen, and the unit label next to it uses the same ProjUnits
            // symbol.
            filterBox = CreateTextBox(ProjUnits.LenMm(5, false), 60);
            thresholdRow.Children.Add(filterBox);
            thresholdRow.Children.Add(
                new TextBlock
                {
                    Text = Strings.gT() + ProjUnits.LenSymbol,
                    Foreground = ToBrush(detailForeground),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            );
            settingsPanel.Children.Add(thresholdRow);
            var footnote = CreateCaption(Lang.T(Strings.COu(), Strings.COV()));
            footnote.Margin = new Thickness(0, 10, 0, 0);
            settingsPanel.Children.Add(footnote);
            var buttonRow = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The run button. StartProcessing casts its Child to a TextBlock to change the caption
            // while a run is in progress, so the button's content must stay a TextBlock.
            detailBorder = CreateButton(Lang.T(Strings.COv(), Strings.COW()), StartProcessing, true, null);
            buttonRow.Children.Add(detailBorder);
            var windowButton = CreateButton(Lang.T(Strings.COw(), Strings.aBr()), ShowWindow, false, Lang.T(Strings.COX(), Strings.COx()));
            Grid.SetColumn(windowButton, 1);
            buttonRow.Children.Add(windowButton);
            // Status line beside the buttons. StartProcessing writes each validation error and the
            // start message here.
            captionBlock = new TextBlock
            {
                Foreground = ToBrush(detailForeground),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(captionBlock, 2);
            buttonRow.Children.Add(captionBlock);
            settingsPanel.Children.Add(buttonRow);
            var card = CreateCard(settingsPanel);
            card.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(card, 2);
            page.Children.Add(card);
            return page;
        }

        /// <summary>
        /// Wraps the label in a TextBlock so that long localized labels wrap within the card
        /// instead of being clipped.
        /// </summary>
        private CheckBox CreateCheckBox(string text, bool isChecked)
        {
            return new CheckBox
            {
                IsChecked = isChecked,
                Foreground = ToBrush(textColor),
                FontSize = 12,
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = ToBrush(textColor) },
            };
        }

        /// <summary>
        /// Rebuilds nestedCounts from scratch as group name, then description, then number of
        /// parts, and then redraws the list. For example, parts (A,x), (A,x) and (a,y) give A →
        /// {x:2, y:1}, because both levels compare keys case-insensitively in the current culture
        /// and sort them in that order. The header total for A is then 3.
        /// </summary>
        private void RebuildCounts()
        {
            var scene = sceneHost.Scene;
            // A new dictionary on each call means counts never carry over between scenes, while
            // linkedNames is kept, so earlier selections survive a refresh. With no scene the map
            // stays empty and the list is cleared.
            nestedCounts = new SortedDictionary<string, SortedDictionary<string, int>>(StringComparer.CurrentCultureIgnoreCase);
            if (scene != null)
            {
                // This visibility filter must match the one in GetSelectedIndices, otherwise the
                // list would offer groups whose parts are never selected.
                bool countAll = logCheck.IsChecked.GetValueOrDefault();
                foreach (PartBounds part in scene.Bounds)
                {
                    if (countAll || scene.Sources[part.PartIndex].IsHidden)
                    {
                        // Null names and descriptions are replaced by the same Strings.p() value
                        // that GetSelectedIndices uses, so such parts still land under a matching
                        // key.
                        string name = part.Name ?? Strings.p();
                        string description = part.Description ?? Strings.p();
                        if (!nestedCounts.TryGetValue(name, out SortedDictionary<string, int> descriptions))
                        {
                            nestedCounts[name] = descriptions = new SortedDictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
                        }
                        // A missing key leaves count at 0, so the first occurrence stores 1.
                        descriptions.TryGetValue(description, out int count);
                        descriptions[description] = count + 1;
                    }
                }
            }
            this.RebuildList();
        }

        /// <summary>
        /// Redraws optionsPanel from nestedCounts. A group is skipped when none of its descriptions
        /// pass the search filter. A header shows the expander glyph, a tri-state check box, the
        /// name and the total count, and item rows follow only for expanded groups. The selected
        /// count in detailBlock is refreshed at the end.
        /// </summary>
        private void RebuildList()
        {
            var selector = new BulkSelector();
            selector.View = this;
            optionsPanel.Children.Clear();
            selector.SearchText = (searchBox.Text ?? Strings.p()).Trim();
            var groupCheckBoxes = new List<CheckBox>();
            // Names is filled in the same order as groupCheckBoxes, so index i of the
            // range-selection handlers refers to the same group in both lists.
            selector.Names = new List<string>();
            foreach (KeyValuePair<string, SortedDictionary<string, int>> group in nestedCounts)
            {
                var groupHandler = new GroupHeaderHandler();
                groupHandler.Owner = selector;
                groupHandler.GroupEntry = group;
                groupHandler.GroupName = groupHandler.GroupEntry.Key;
                // ShowAll is true when the search is empty or the group name itself contains the
                // search text, using a case-insensitive comparison in the current culture.
                groupHandler.ShowAll = groupHandler.Owner.SearchText.Length == 0 || groupHandler.GroupName.IndexOf(groupHandler.Owner.SearchText, StringComparison.CurrentCultureIgnoreCase) >= 0;
                groupHandler.Pairs = groupHandler.GroupEntry.Value.Where(groupHandler.MatchesSearch).ToList();
                if (groupHandler.Pairs.Count == 0)
                {
                    continue;
                }
                linkedNames.TryGetValue(groupHandler.GroupName, out HashSet<string> linked);
                // SelectedCount counts the group's current descriptions that appear in
                // linkedNames. Stale entries in the set that no longer exist in the scene are
                // therefore ignored.
                groupHandler.SelectedCount = linked == null ? 0 : groupHandler.GroupEntry.Value.Keys.Count(linked.Contains);
                // A group opens when it is in seenNames, or when a search is active and matched
                // only descriptions. In the second case the matching rows are shown without the
                // user expanding the group.
                bool expanded = seenNames.Contains(groupHandler.GroupName) || (groupHandler.Owner.SearchText.Length > 0 && !groupHandler.ShowAll);
                groupHandler.HeaderPanel = new Grid
                {
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 1, 0, 1),
                };
                var headerPanel = groupHandler.HeaderPanel;
                headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                headerPanel.Children.Add(
                    new TextBlock
                    {
                        Text = expanded ? Strings.ajZ() : Strings.Qr(),
                        Foreground = ToBrush(detailForeground),
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    }
                );
                // Tri-state: none selected gives false, all descriptions selected gives true, and
                // anything in between gives null (indeterminate). For example, 2 of 3 selected
                // gives null.
                var groupCheckBox = new CheckBox
                {
                    IsChecked = ((groupHandler.SelectedCount == 0) ? false : ((groupHandler.SelectedCount == groupHandler.GroupEntry.Value.Count) ? true : null)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 4, 6, 4),
                };
                groupCheckBox.Click += groupHandler.OnToggleGroup;
                Grid.SetColumn(groupCheckBox, 1);
                headerPanel.Children.Add(groupCheckBox);
                groupCheckBoxes.Add(groupCheckBox);
                groupHandler.Owner.Names.Add(groupHandler.GroupName);
                var nameText = new TextBlock
                {
                    Text = groupHandler.GroupName,
                    Foreground = ToBrush(accentColor),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                Grid.SetColumn(nameText, 2);
                headerPanel.Children.Add(nameText);
                // The total is the sum of part counts over all descriptions of the group, not only
                // those that pass the search.
                var totalText = new TextBlock
                {
                    Text = groupHandler.GroupEntry.Value.Values.Sum().ToString(Strings.zJ()),
                    Foreground = ToBrush(detailForeground),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 6, 0),
                };
                Grid.SetColumn(totalText, 3);
                headerPanel.Children.Add(totalText);
                headerPanel.MouseLeftButtonUp += groupHandler.OnHeaderClick;
                headerPanel.MouseEnter += groupHandler.OnHeaderMouseEnter;
                headerPanel.MouseLeave += groupHandler.OnHeaderMouseLeave;
                optionsPanel.Children.Add(headerPanel);
                if (expanded)
                {
                    // Rebuilt for each expanded group from a fixed prefix plus the group name.
                    // Item handlers refer back to the group through handler.Group.
                    groupHandler.LastIndexKey = Strings.COY() + groupHandler.GroupName;
                    // ItemIndex is the position within the filtered Pairs list, not within the
                    // group's full description map.
                    for (int index = 0; index < groupHandler.Pairs.Count; index++)
                    {
                        var handler = new ShiftClickHandler();
                        handler.Group = groupHandler;
                        KeyValuePair<string, int> item = handler.Group.Pairs[index];
                        handler.ItemIndex = index;
                        handler.ItemName = item.Key;
                        string categoryName = handler.ItemName;
                        int dCount = item.Value;
                        bool isSelected = linked != null && linked.Contains(categoryName);
                        var grid2 = new Grid
                        {
                            Margin = new Thickness(18, 0, 0, 0),
                            Background = isSelected ? ToBrush(selectedColor) : Brushes.Transparent,
                            Cursor = Cursors.Hand,
                        };
                        grid2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        grid2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        grid2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        // IsHitTestVisible is false so that clicks fall through to the row grid's
                        // MouseLeftButtonUp handler. The box only mirrors linkedNames and is
                        // redrawn on the next rebuild.
                        grid2.Children.Add(
                            new CheckBox
                            {
                                IsChecked = isSelected,
                                IsHitTestVisible = false,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 3, 6, 3),
                            }
                        );
                        var tb = new TextBlock
                        {
                            Text = categoryName,
                            Foreground = ToBrush(textColor),
                            FontSize = 12,
                            VerticalAlignment = VerticalAlignment.Center,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            ToolTip = categoryName,
                        };
                        Grid.SetColumn(tb, 1);
                        grid2.Children.Add(tb);
                        var tb2 = new TextBlock
                        {
                            Text = Strings.COy() + dCount.ToString(),
                            Foreground = ToBrush(detailForeground),
                            FontSize = 11,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(6, 0, 6, 0),
                        };
                        Grid.SetColumn(tb2, 2);
                        grid2.Children.Add(tb2);
                        grid2.MouseLeftButtonUp += handler.OnItemClick;
                        optionsPanel.Children.Add(grid2);
                    }
                }
            }
            // The header check boxes get range-click handling under a fixed key, and
            // selector.ApplySelection receives the clicked indices and the new state.
            AttachRangeSelection(Strings.COZ(), groupCheckBoxes, selector.ApplySelection);
            // Uses GetSelectedIndices, which also applies sceneHost.IsItemInBox. The number shown
            // can therefore be lower than the sum of the selected descriptions' counts.
            int count = GetSelectedIndices().Count;
            detailBlock.Text = Lang.T(count.ToString(Strings.zJ()) + Strings.Tb(), count.ToString(Strings.zJ()) + Strings.aji());
        }

        /// <summary>
        /// Gives every check box its own handler that shares one context and knows the box's
        /// position. The handler listens to PreviewMouseLeftButtonDown, so it sees the press before
        /// the check box handles it. Positions match the list order passed in.
        /// </summary>
        private void AttachRangeSelection(string key, IList<CheckBox> checkboxes, Action<List<int>, bool> setter)
        {
            var context = new RangeSelectionContext();
            context.View = this;
            context.Key = key;
            context.Checkboxes = checkboxes;
            context.SelectionSetter = setter;
            for (int index = 0; index < context.Checkboxes.Count; index++)
            {
                var handler = new RangeClickHandler();
                handler.Context = context;
                handler.Index = index;
                handler.CheckBox = handler.Context.Checkboxes[index];
                handler.CheckBox.PreviewMouseLeftButtonDown += handler.OnRangeClick;
            }
        }

        /// <summary>
        /// Selects all of a group's current descriptions or clears the group's entry, then
        /// rebuilds. An unknown name returns without rebuilding.
        /// </summary>
        private void SetGroupChecked(string name, bool isChecked)
        {
            if (!nestedCounts.TryGetValue(name, out SortedDictionary<string, int> descriptions))
            {
                return;
            }
            if (isChecked)
            {
                // Builds a new set from the keys, so later edits to the selection cannot alter
                // nestedCounts.
                linkedNames[name] = new HashSet<string>(descriptions.Keys, StringComparer.CurrentCultureIgnoreCase);
            }
            else
            {
                linkedNames.Remove(name);
            }
            this.RebuildList();
        }

        /// <summary>
        /// Checks or unchecks every description that the current search lets through, across all
        /// groups, leaving descriptions filtered out by the search untouched. A group's set is
        /// created on first use even when unchecking, so the group may end up with an empty set.
        /// </summary>
        private void SetVisibleChecked(bool isChecked)
        {
            var holder = new SearchTextHolder();
            holder.Text = (searchBox.Text ?? Strings.p()).Trim();
            foreach (KeyValuePair<string, SortedDictionary<string, int>> group in nestedCounts)
            {
                var predicate = new SearchPredicate();
                predicate.Holder = holder;
                // As in RebuildList, a group whose name matches the search text, or any group when
                // the search is empty, sets MatchAll for all of its descriptions.
                predicate.MatchAll = predicate.Holder.Text.Length == 0 || group.Key.IndexOf(predicate.Holder.Text, StringComparison.CurrentCultureIgnoreCase) >= 0;
                foreach (string item in group.Value.Keys.Where(predicate.Predicate ??= new Func<string, bool>(predicate.Matches)))
                {
                    if (!linkedNames.TryGetValue(group.Key, out HashSet<string> linked))
                    {
                        linkedNames[group.Key] = linked = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                    }
                    if (isChecked)
                    {
                        linked.Add(item);
                    }
                    else
                    {
                        linked.Remove(item);
                    }
                }
            }
            this.RebuildList();
        }

        /// <summary>
        /// Returns indices into scene.Bounds, in ascending order, for parts that pass the same
        /// visibility rule as RebuildCounts, whose name and description are both selected in
        /// linkedNames, and that sceneHost.IsItemInBox accepts. Without a scene it returns an empty
        /// list.
        /// </summary>
        private List<int> GetSelectedIndices()
        {
            MeshModel scene = sceneHost.Scene;
            var indices = new List<int>();
            if (scene == null)
            {
                return indices;
            }
            bool countAll = logCheck.IsChecked.GetValueOrDefault();
            for (int index = 0; index < scene.Bounds.Count; index++)
            {
                PartBounds part = scene.Bounds[index];
                if (!countAll && !scene.Sources[part.PartIndex].IsHidden)
                {
                    continue;
                }
                // Parts whose group has no entry in linkedNames are skipped before the description
                // lookup.
                if (!linkedNames.TryGetValue(part.Name ?? Strings.p(), out HashSet<string> linked))
                {
                    continue;
                }
                if (linked.Contains(part.Description ?? Strings.p()) && sceneHost.IsItemInBox(index))
                {
                    indices.Add(index);
                }
            }
            return indices;
        }

        /// <summary>
        /// Walks up from node and returns node itself if it is already T, or null when no ancestor
        /// matches. Non-Visual nodes such as text elements use the logical parent because
        /// VisualTreeHelper.GetParent rejects them.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            DependencyObject parent;
            for (; node != null && !(node is T); node = parent)
            {
                parent = ((node is not Visual) ? LogicalTreeHelper.GetParent(node) : VisualTreeHelper.GetParent(node));
            }
            return node as T;
        }

        /// <summary>
        /// Checks the settings in a fixed order and reports the first problem in captionBlock. A
        /// missing scene returns silently. Then come a length threshold that is not negative, a
        /// lower bound no greater than the upper bound, at least one of the two modes enabled, and
        /// at least two selected parts. Only then does it mark the panel busy and start the loader.
        /// </summary>
        private void StartProcessing()
        {
            var loader = new SceneLoader();
            loader.View = this;
            // While a run is in progress, another press only sets isInitialized and starts
            // nothing. The loader created above is then discarded.
            if (isBusy)
            {
                isInitialized = true;
                return;
            }
            loader.Scene = sceneHost.Scene;
            if (loader.Scene == null)
            {
                return;
            }
            if (!ProjUnits.TryParseLen(filterBox.Text, out loader.Threshold) || loader.Threshold < 0.0)
            {
                captionBlock.Text = Lang.T(Strings.COz(), Strings.aKO());
                return;
            }
            // Both bounds use the invariant culture, so a decimal point is expected whatever the
            // UI culture. Equal bounds such as 0.5 and 0.5 pass, while 0.6 and 0.5 fail.
            if (!double.TryParse(pathBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out loader.MinScore) || !double.TryParse(valueBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out loader.MaxScore) || loader.MinScore > loader.MaxScore)
            {
                captionBlock.Text = Lang.T(Strings.CoA(), Strings.Coa());

                return;
            }
            loader.AllowExact = hiddenCheck.IsChecked.GetValueOrDefault();
            loader.RangeEnabled = autoSaveCheck.IsChecked.GetValueOrDefault();
            if (!loader.AllowExact && !loader.RangeEnabled)
            {
                captionBlock.Text = Lang.T(Strings.CoB(), Strings.Cob());
                return;
            }
            loader.Ids = this.GetSelectedIndices();
            // One part alone is rejected. The method needs at least two selected indices.
            if (loader.Ids.Count < 2)
            {
                captionBlock.Text = Lang.T(Strings.CoC(), Strings.Coc());
                return;
            }
            loader.IncludeHidden = compactCheck.IsChecked.GetValueOrDefault();
            // isBusy is set before the task starts, so a second click that arrives while the
            // loader is starting takes the early return above.
            isBusy = true;
            isInitialized = false;
            ((TextBlock)detailBorder.Child).Text = Lang.T(Strings.CoD(), Strings.Cod());
            captionBlock.Text = Lang.T(Strings.CoE(), Strings.Coe());
            // Every input has been copied from the controls into the loader on this thread. The
            // background task started next therefore works from these stored values, and StartTime
            // marks when the run began.
            loader.StartTime = DateTime.Now;
            Task.Run(new Action(loader.Load));
        }
    }
}
