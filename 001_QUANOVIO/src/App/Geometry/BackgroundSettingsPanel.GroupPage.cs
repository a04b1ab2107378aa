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
using s = QUANOVIO.Shared.ProjUnits;
namespace App.Geometry
{
    internal sealed partial class BackgroundSettingsPanel
    {
        private UIElement BuildGroupPage()
        {
            var bd = new Grid();
            bd.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The minimum height keeps some of the list visible when the settings card below takes
            // most of the space.
            bd.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 });
            bd.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var ap = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            var aq = new Grid();
            aq.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            aq.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            aq.Children.Add(CreateHeading(Lang.T(Strings.COi(), Strings.aZg())));
            detailBlock = new TextBlock
            {
                Foreground = ToBrush(accentColor),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
            };
            Grid.SetColumn(detailBlock, 1);
            aq.Children.Add(detailBlock);
            ap.Children.Add(aq);
            var ar = new Grid();
            ar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchBox = CreateTextBox(Strings.p(), double.NaN);
            searchBox.Margin = new Thickness(0, 0, 6, 0);
            searchBox.ToolTip = Lang.T(Strings.COJ(), Strings.COj());
            searchBox.TextChanged += OnFilterChanged;
            ar.Children.Add(searchBox);
            var @as = CreateButton(
                Lang.T(Strings.COK(), Strings.BVs()),
                delegate { CheckAll(); },
                false,
                null
            );
            Grid.SetColumn(@as, 1);
            ar.Children.Add(@as);
            var at = CreateButton(
                Lang.T(Strings.COk(), Strings.Ef()),
                delegate { UncheckAll(); },
                false,
                null
            );
            at.Margin = new Thickness(0);
            Grid.SetColumn(at, 2);
            ar.Children.Add(at);
            ap.Children.Add(ar);
            bd.Children.Add(ap);

            optionsPanel = new StackPanel();
            var bx = new Border
            {
                Background = ToBrush(cardBackground),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4),
            };
            // Horizontal scrolling is off so long names trim with an ellipsis instead of widening
            // the list.
            bx.Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = scrollPadding,
                Content = optionsPanel,
            };
            var au = bx;
            Grid.SetRow(au, 1);
            bd.Children.Add(au);

            var av = new StackPanel();
            av.Children.Add(
                new TextBlock
                {
                    Text = Lang.T(Strings.COL(), Strings.COl()),
                    Foreground = ToBrush(detailForeground),
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 6),
                }
            );
            hiddenCheck = CreateCheckBox(Lang.T(Strings.COM(), Strings.COm()), true);
            av.Children.Add(hiddenCheck);
            var aw = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            autoSaveCheck = new CheckBox
            {
                Content = Lang.T(Strings.CON(), Strings.COn()),
                IsChecked = true,
                Foreground = ToBrush(textColor),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            aw.Children.Add(autoSaveCheck);
            pathBox = CreateTextBox(Strings.aTX(), 46);
            pathBox.Margin = new Thickness(8, 0, 0, 0);
            pathBox.HorizontalContentAlignment = HorizontalAlignment.Center;
            valueBox = CreateTextBox(Strings.COO(), 46);
            valueBox.HorizontalContentAlignment = HorizontalAlignment.Center;
            aw.Children.Add(pathBox);
            aw.Children.Add(
                new TextBlock
                {
                    Text = Strings.COo(),
                    Foreground = ToBrush(detailForeground),
                    VerticalAlignment = VerticalAlignment.Center,
                }
            );
            aw.Children.Add(valueBox);
            aw.Children.Add(
                new TextBlock
                {
                    Text = Strings.COP(),
                    Foreground = ToBrush(detailForeground),
                    VerticalAlignment = VerticalAlignment.Center,
                }
            );
            av.Children.Add(aw);
            var ax = CreateCaption(Lang.T(Strings.COp(), Strings.COQ()));
            ax.Margin = new Thickness(22, 3, 0, 0);
            av.Children.Add(ax);
            compactCheck = CreateCheckBox(Lang.T(Strings.COq(), Strings.COR()), false);
            compactCheck.Margin = new Thickness(0, 8, 0, 0);
            av.Children.Add(compactCheck);
            logCheck = CreateCheckBox(Lang.T(Strings.COr(), Strings.COS()), true);
            logCheck.Margin = new Thickness(0, 8, 0, 0);
            // Counts and selection both depend on this checkbox, so toggling it has to refresh the
            // list.
            logCheck.Click += OnRefreshClick;
            // The checkbox is always created and read but only shown with Revit. Elsewhere it
            // keeps its initial true, so every part is counted.
            if (SceneManager.HasRevit)
                av.Children.Add(logCheck);
            var ay = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0),
                ToolTip = Lang.T(Strings.COs(), Strings.COT()),
            };
            ay.Children.Add(
                new TextBlock
                {
                    Text = Lang.T(Strings.COt(), Strings.COU()),
                    Foreground = ToBrush(textColor),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            );
            filterBox = CreateTextBox(s.LenMm(5, false), 60);
            ay.Children.Add(filterBox);
            ay.Children.Add(
                new TextBlock
                {
                    Text = Strings.gT() + s.LenSymbol,
                    Foreground = ToBrush(detailForeground),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            );
            av.Children.Add(ay);
            var az = CreateCaption(Lang.T(Strings.COu(), Strings.COV()));
            az.Margin = new Thickness(0, 10, 0, 0);
            av.Children.Add(az);
            var ba = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            ba.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ba.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ba.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            detailBorder = CreateButton(Lang.T(Strings.COv(), Strings.COW()), StartProcessing, true, null);
            ba.Children.Add(detailBorder);
            var bb = CreateButton(Lang.T(Strings.COw(), Strings.aBr()), ShowWindow, false, Lang.T(Strings.COX(), Strings.COx()));
            Grid.SetColumn(bb, 1);
            ba.Children.Add(bb);
            captionBlock = new TextBlock
            {
                Foreground = ToBrush(detailForeground),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(captionBlock, 2);
            ba.Children.Add(captionBlock);
            av.Children.Add(ba);
            var bc = CreateCard(av);
            bc.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(bc, 2);
            bd.Children.Add(bc);
            return bd;
        }

        /// <summary>
        /// The label is wrapped in a TextBlock so long text wraps instead of being cut off.
        /// </summary>
        private CheckBox CreateCheckBox(string ap, bool aq)
        {
            return new CheckBox
            {
                IsChecked = aq,
                Foreground = ToBrush(textColor),
                FontSize = 12,
                Content = new TextBlock { Text = ap, TextWrapping = TextWrapping.Wrap, Foreground = ToBrush(textColor) },
            };
        }

        /// <summary>
        /// Rebuilds name → description → count from the scene. Both levels ignore case in the
        /// current culture, so "Wall"/"wall" merge. Example: three parts named A with descriptions
        /// X, X, Y give A: {X: 2, Y: 1}.
        /// </summary>
        private void RebuildCounts()
        {
            var ap = sceneHost.Scene;
            // The map is replaced even when there is no scene, leaving an empty list.
            nestedCounts = new SortedDictionary<string, SortedDictionary<string, int>>(StringComparer.CurrentCultureIgnoreCase);
            if (ap != null)
            {
                bool aq = logCheck.IsChecked.GetValueOrDefault();
                foreach (PartBounds at in ap.Bounds)
                {
                    // Without the checkbox only parts whose source is hidden are counted.
                    // GetSelectedIndices applies the same test, so the two must change together or
                    // the counts shown will not match what gets processed.
                    if (aq || ap.Sources[at.PartIndex].IsHidden)
                    {
                        // A missing name or description falls back to Strings.p(), matching the
                        // lookup in GetSelectedIndices.
                        string au = at.Name ?? Strings.p();
                        string av = at.Description ?? Strings.p();
                        if (!nestedCounts.TryGetValue(au, out SortedDictionary<string, int> aw))
                        {
                            // The inner map uses the same comparer so descriptions merge the same
                            // way names do.
                            nestedCounts[au] = aw = new SortedDictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
                        }
                        // A missing key leaves ax at 0, so the first occurrence stores 1.
                        aw.TryGetValue(av, out int ax);
                        aw[av] = ax + 1;
                    }
                }
            }
            this.RebuildList();
        }

        private void RebuildList()
        {
            var ap = new BulkSelector();
            ap.View = this;
            optionsPanel.Children.Clear();
            ap.SearchText = (searchBox.Text ?? Strings.p()).Trim();
            var aq = new List<CheckBox>();
            ap.Names = new List<string>();
            foreach (KeyValuePair<string, SortedDictionary<string, int>> @as in nestedCounts)
            {
                var at = new GroupHeaderHandler();
                at.Owner = ap;
                at.GroupEntry = @as;
                at.GroupName = at.GroupEntry.Key;
                // True when the search is empty or the group name contains it. MatchesSearch uses
                // this when filtering the group's items.
                at.ShowAll = at.Owner.SearchText.Length == 0 || at.GroupName.IndexOf(at.Owner.SearchText, StringComparison.CurrentCultureIgnoreCase) >= 0;
                at.Pairs = at.GroupEntry.Value.Where(at.MatchesSearch).ToList();
                // A group with no items left after filtering gets no header. It is also left out
                // of Names and the range checkbox list.
                if (at.Pairs.Count == 0)
                {
                    continue;
                }
                linkedNames.TryGetValue(at.GroupName, out HashSet<string> ax);
                // Selection is counted over all descriptions in the group, not only those passing
                // the search. The tri-state box below reflects the whole group, e.g. 2 of 3 linked
                // gives null (indeterminate).
                at.SelectedCount = ax == null ? 0 : at.GroupEntry.Value.Keys.Count(ax.Contains);
                // A group opens when the user opened it, or when a search is active and the group
                // name doesn't match. The matching items are then visible without a click.
                bool az = seenNames.Contains(at.GroupName) || (at.Owner.SearchText.Length > 0 && !at.ShowAll);
                at.HeaderPanel = new Grid
                {
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 1, 0, 1),
                };
                var ba = at.HeaderPanel;
                ba.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                ba.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                ba.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                ba.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                ba.Children.Add(
                    new TextBlock
                    {
                        Text = az ? Strings.ajZ() : Strings.Qr(),
                        Foreground = ToBrush(detailForeground),
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    }
                );
                var bb = new CheckBox
                {
                    IsChecked = ((at.SelectedCount == 0) ? false : ((at.SelectedCount == at.GroupEntry.Value.Count) ? true : null)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 4, 6, 4),
                };
                CheckBox bc = bb;
                bc.Click += at.OnToggleGroup;
                Grid.SetColumn(bc, 1);
                ba.Children.Add(bc);
                // Group checkboxes are collected in display order, the same order as Names. Range
                // handlers are bound by position in this list.
                aq.Add(bc);
                at.Owner.Names.Add(at.GroupName);
                var bd = new TextBlock
                {
                    Text = at.GroupName,
                    Foreground = ToBrush(accentColor),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                Grid.SetColumn(bd, 2);
                ba.Children.Add(bd);
                var be = new TextBlock
                {
                    Text = at.GroupEntry.Value.Values.Sum().ToString(Strings.zJ()),
                    Foreground = ToBrush(detailForeground),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 6, 0),
                };
                TextBlock bf = be;
                Grid.SetColumn(bf, 3);
                ba.Children.Add(bf);
                ba.MouseLeftButtonUp += at.OnHeaderClick;
                ba.MouseEnter += at.OnHeaderMouseEnter;
                ba.MouseLeave += at.OnHeaderMouseLeave;
                optionsPanel.Children.Add(ba);
                if (az)
                {
                    // The key is per group, so a range anchor in one group doesn't carry into
                    // another.
                    at.LastIndexKey = Strings.COY() + at.GroupName;
                    for (int index = 0; index < at.Pairs.Count; index++)
                    {
                        var handler = new ShiftClickHandler();
                        handler.Group = at;
                        KeyValuePair<string, int> item = handler.Group.Pairs[index];
                        handler.ItemIndex = index;
                        handler.ItemName = item.Key;
                        string categoryName = handler.ItemName;
                        int dCount = item.Value;
                        bool isSelected = ax != null && ax.Contains(categoryName);
                        var grid2 = new Grid
                        {
                            Margin = new Thickness(18, 0, 0, 0),
                            Background = isSelected ? ToBrush(selectedColor) : Brushes.Transparent,
                            Cursor = Cursors.Hand,
                        };
                        grid2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        grid2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        grid2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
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
            // Attached only after the loop so every group checkbox has its final index.
            AttachRangeSelection(Strings.COZ(), aq, ap.ApplySelection);
            int count = GetSelectedIndices().Count;
            // This counts parts, not groups or descriptions.
            detailBlock.Text = Lang.T(count.ToString(Strings.zJ()) + Strings.Tb(), count.ToString(Strings.zJ()) + Strings.aji());
        }

        /// <summary>
        /// Each checkbox gets a handler holding its position. PreviewMouseLeftButtonDown runs
        /// before the checkbox's own Click, so the range logic sees the press first.
        /// </summary>
        private void AttachRangeSelection(string ap, IList<CheckBox> aq, Action<List<int>, bool> ar)
        {
            var @as = new RangeSelectionContext();
            @as.View = this;
            @as.Key = ap;
            @as.Checkboxes = aq;
            @as.SelectionSetter = ar;
            for (int at = 0; at < @as.Checkboxes.Count; at++)
            {
                var au = new RangeClickHandler();
                au.Context = @as;
                au.Index = at;
                au.CheckBox = au.Context.Checkboxes[at];
                au.CheckBox.PreviewMouseLeftButtonDown += au.OnRangeClick;
            }
        }

        private void SetGroupChecked(string ap, bool aq)
        {
            // Names not in the current counts are ignored and the list is not rebuilt.
            if (!nestedCounts.TryGetValue(ap, out SortedDictionary<string, int> ar))
            {
                return;
            }
            if (aq)
            {
                // Checking a group links every description, including those hidden by the current
                // search.
                linkedNames[ap] = new HashSet<string>(ar.Keys, StringComparer.CurrentCultureIgnoreCase);
            }
            else
            {
                // Unchecking drops the group's entry entirely rather than leaving an empty set.
                linkedNames.Remove(ap);
            }
            this.RebuildList();
        }

        private void SetVisibleChecked(bool ap)
        {
            var aq = new SearchTextHolder();
            aq.Text = (searchBox.Text ?? Strings.p()).Trim();
            foreach (KeyValuePair<string, SortedDictionary<string, int>> @as in nestedCounts)
            {
                var at = new SearchPredicate();
                at.Holder = aq;
                at.MatchAll = at.Holder.Text.Length == 0 || @as.Key.IndexOf(at.Holder.Text, StringComparison.CurrentCultureIgnoreCase) >= 0;
                // Only descriptions matching the current search change. Checked items hidden by
                // the search keep their state.
                foreach (string item in @as.Value.Keys.Where(at.Predicate ??= new Func<string, bool>(at.Matches)))
                {
                    if (!linkedNames.TryGetValue(@as.Key, out HashSet<string> ax))
                    {
                        // An empty set may be created even when unchecking. GetSelectedIndices
                        // then finds the group but selects nothing from it.
                        linkedNames[@as.Key] = ax = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                    }
                    if (ap)
                    {
                        ax.Add(item);
                    }
                    else
                    {
                        ax.Remove(item);
                    }
                }
            }
            this.RebuildList();
        }

        private List<int> GetSelectedIndices()
        {
            MeshModel ap = sceneHost.Scene;
            var aq = new List<int>();
            if (ap == null)
            {
                return aq;
            }
            bool ar = logCheck.IsChecked.GetValueOrDefault();
            // Returned values are positions in Bounds, not PartIndex. Callers index Bounds with
            // them.
            for (int at = 0; at < ap.Bounds.Count; at++)
            {
                PartBounds au = ap.Bounds[at];
                if (!ar && !ap.Sources[au.PartIndex].IsHidden)
                {
                    continue;
                }
                if (!linkedNames.TryGetValue(au.Name ?? Strings.p(), out HashSet<string> av))
                {
                    continue;
                }
                // A part needs its name group linked, its description in that group's set, and
                // sceneHost.IsItemInBox for its index. The count shown above the list can
                // therefore be lower than the header sums.
                if (av.Contains(au.Description ?? Strings.p()) && sceneHost.IsItemInBox(at))
                {
                    aq.Add(at);
                }
            }
            return aq;
        }

        /// <summary>
        /// Walks up from ap and returns ap itself if it is already T, or null when no ancestor
        /// matches. Non-Visual nodes such as text elements use the logical parent because
        /// VisualTreeHelper.GetParent rejects them.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject ap) where T : DependencyObject
        {
            DependencyObject aq;
            for (; ap != null && !(ap is T); ap = aq)
            {
                aq = ((ap is not Visual) ? LogicalTreeHelper.GetParent(ap) : VisualTreeHelper.GetParent(ap));
            }
            return ap as T;
        }

        private void StartProcessing()
        {
            var loader = new SceneLoader();
            loader.View = this;
            // A second start while a run is active only sets the flag and returns; it never
            // launches another task.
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
            // The tolerance is read in project length units. Zero is accepted, negatives and
            // unparsable text stop here.
            if (!s.TryParseLen(filterBox.Text, out loader.Threshold) || loader.Threshold < 0.0)
            {
                captionBlock.Text = Lang.T(Strings.COz(), Strings.aKO());
                return;
            }
            // Invariant culture means "." is the only decimal separator, whatever the locale. With
            // NumberStyles.Float "1,5" fails rather than becoming 15. Equal bounds are allowed.
            if (!double.TryParse(pathBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out loader.MinScore) || !double.TryParse(valueBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out loader.MaxScore) || loader.MinScore > loader.MaxScore)
            {
                captionBlock.Text = Lang.T(Strings.CoA(), Strings.Coa());

                return;
            }
            loader.AllowExact = hiddenCheck.IsChecked.GetValueOrDefault();
            loader.RangeEnabled = autoSaveCheck.IsChecked.GetValueOrDefault();
            // At least one of the two modes must be on or there is nothing to run.
            if (!loader.AllowExact && !loader.RangeEnabled)
            {
                captionBlock.Text = Lang.T(Strings.CoB(), Strings.Cob());
                return;
            }
            loader.Ids = this.GetSelectedIndices();
            // Fewer than two selected parts is rejected; an empty selection fails the same way.
            if (loader.Ids.Count < 2)
            {
                captionBlock.Text = Lang.T(Strings.CoC(), Strings.Coc());
                return;
            }
            loader.IncludeHidden = compactCheck.IsChecked.GetValueOrDefault();
            // The busy flag is set on the UI thread before the task starts, so a quick second
            // click already takes the early return.
            isBusy = true;
            isInitialized = false;
            ((TextBlock)detailBorder.Child).Text = Lang.T(Strings.CoD(), Strings.Cod());
            captionBlock.Text = Lang.T(Strings.CoE(), Strings.Coe());
            loader.StartTime = DateTime.Now;
            // Every input was copied into loader above because Load runs on a pool thread and WPF
            // controls can only be read on their own thread.
            Task.Run(new Action(loader.Load));
        }
    }
}
