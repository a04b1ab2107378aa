/*
 * Builds and drives a settings panel for a 3D scene: background gradient presets, a level picker
 * that limits the box height range, per-group checkbox rows with colour swatches, and scroll
 * viewers whose gutters are lined up. BuildContent creates the layout and wires small handler
 * objects (ListActions, SwatchClickHandler, SubgroupToggle, ColorPickHandler, ScrollForwarder)
 * that keep a reference back to this view and call into it. The methods share state through fields
 * such as groupRows, entries, collapsedNames, colorByKey, scrollPairs and footerPanel, and read
 * the scene through sceneHost. The chosen background index and the cache entries are written to
 * files, and any file error is swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QUANOVIO.Shared;
namespace App.Geometry
{
    internal sealed partial class BackgroundSettingsPanel
    {
        /// <summary>
        /// Writes each item of cacheEntries as one line, in ColorSerializer format. A null
        /// cacheFilePath writes nothing, and any exception is ignored, so a failed save leaves the
        /// old file as it was.
        /// </summary>
        private void SaveCache()
        {
            try
            {
                ColorSerializer serializer = new ColorSerializer();
                if (cacheFilePath != null)
                {
                    // The parent folder is created first because File.WriteAllLines throws when
                    // the directory is missing.
                    Directory.CreateDirectory(Path.GetDirectoryName(cacheFilePath));
                    // The invariant culture makes the written numbers independent of the user's
                    // locale, for example a decimal point rather than a comma.
                    serializer.Culture = CultureInfo.InvariantCulture;
                    File.WriteAllLines(cacheFilePath, cacheEntries.Select(serializer.Serialize).ToArray());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The same file is read by LoadSavedIndex and written by SelectBackground, so both always
        /// agree on where the chosen preset index lives.
        /// </summary>
        private static string BgFile => Path.Combine(GeometryCache.CacheDir, Resources.Strings.CPj());

        /// <summary>
        /// Returns the saved preset index, or 0 when the file is missing, unreadable, not an
        /// integer, or outside 0 to backgroundPresets.Length - 1. For example, a file holding "3"
        /// with only two presets gives 0. Trim drops a trailing newline before parsing.
        /// </summary>
        private static int LoadSavedIndex()
        {
            try
            {
                if (File.Exists(BgFile) && int.TryParse(File.ReadAllText(BgFile).Trim(), out var result) && result >= 0 && result < backgroundPresets.Length)
                {
                    return result;
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// An out-of-range index such as -1 or backgroundPresets.Length falls back to preset 0
        /// rather than throwing.
        /// </summary>
        private void SelectBackground(int index)
        {
            if (index < 0 || index >= backgroundPresets.Length)
            {
                index = 0;
            }
            selectedBackground = index;
            // Item2 and Item3 of the preset are the two gradient colours, the same pair
            // BuildContent uses to paint the swatch.
            sceneHost.SetGradientColors(ParseColor(backgroundPresets[index].Item2), ParseColor(backgroundPresets[index].Item3));
            // actionButtons holds one border per preset, in preset order, so position i is the
            // swatch for preset i. If the list is still empty, only the scene and the file are
            // updated.
            for (int i = 0; i < actionButtons.Count; i++)
            {
                actionButtons[i].BorderBrush = ((i == index) ? ToBrush(accentColor) : ToBrush(borderColor));
            }
            // A failed write is ignored. The new background still applies for this session but is
            // not remembered.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(BgFile));
                File.WriteAllText(BgFile, index.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lays out a grid of five auto-height rows: 0 the background, level and group-count card;
        /// 1 the colour card; 2 the scrolling groupPanel; 3 the reload card; 4 the scrolling
        /// extraPanel. Rows 3 and 4 are only added when SceneManager.HasRevit is true. A single
        /// ListActions instance, pointing back to this view, serves the buttons, combo and
        /// checkbox. The whole grid is wrapped in an outer vertical ScrollViewer.
        /// </summary>
        private UIElement BuildContent()
        {
            ListActions actions = new ListActions();
            actions.View = this;
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            // Unlike the first four rows, the fifth row definition is kept in a field, so its
            // height can be changed after construction.
            lastRowDefinition = new RowDefinition
            {
                Height = GridLength.Auto
            };
            grid.RowDefinitions.Add(lastRowDefinition);
            StackPanel stackPanel = new StackPanel();
            stackPanel.Children.Add(CreateHeading(Lang.T(Resources.Strings.CPK(), Resources.Strings.Bf())));
            WrapPanel wrapPanel = new WrapPanel();
            wrapPanel.Margin = new Thickness(0.0, 0.0, 0.0, 14.0);
            // One 34 by 24 swatch per preset. Its SwatchClickHandler carries index i, so a click
            // knows which preset it stands for.
            for (int i = 0; i < backgroundPresets.Length; i++)
            {
                SwatchClickHandler swatch = new SwatchClickHandler();
                swatch.Actions = actions;
                swatch.Index = i;
                Border border = new Border();
                border.Width = 34.0;
                border.Height = 24.0;
                border.CornerRadius = new CornerRadius(4.0);
                border.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
                border.Cursor = Cursors.Hand;
                border.BorderThickness = new Thickness(2.0);
                border.Background = new LinearGradientBrush(ParseColor(backgroundPresets[i].Item2), ParseColor(backgroundPresets[i].Item3), 90.0);
                border.ToolTip = backgroundPresets[i].Item1;
                border.MouseLeftButtonUp += swatch.OnSwatchClick;
                // Added in preset order, which SelectBackground relies on when it highlights a
                // border by index.
                actionButtons.Add(border);
                wrapPanel.Children.Add(border);
            }
            stackPanel.Children.Add(wrapPanel);
            // The combo is always created and wired, even when it isn't placed in the tree, so
            // modeCombo is not null for the level methods below.
            modeCombo = new ComboBox
            {
                FontSize = 12.0,
                Margin = new Thickness(0.0, 0.0, 0.0, 14.0),
                ToolTip = Lang.T(Resources.Strings.CPk(), Resources.Strings.CPL())
            };
            modeCombo.SelectionChanged += actions.OnSelectionChanged;
            if (SceneManager.HasRevit)
            {
                stackPanel.Children.Add(CreateHeading(Lang.T(Resources.Strings.CPl(), Resources.Strings.CPM())));
                stackPanel.Children.Add(modeCombo);
            }
            countText = CreateHeading(Lang.T(Resources.Strings.CPm(), Resources.Strings.CPN()));
            stackPanel.Children.Add(countText);
            // footerPanel is filled later by RefreshRows. Its scroll area is capped at 170 pixels
            // high.
            footerPanel = new StackPanel();
            stackPanel.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 170.0,
                Padding = scrollPadding,
                Content = footerPanel
            });
            StackPanel rowButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            // These two buttons act on the rows listed in footerPanel, through SelectAllRows and
            // AssignColors.
            rowButtons.Children.Add(CreateButton(Lang.T(Resources.Strings.CPn(), Resources.Strings.CPO()), actions.SelectAllRows, false, null));
            rowButtons.Children.Add(CreateButton(Lang.T(Resources.Strings.CPo(), Resources.Strings.CPP()), actions.AssignColors, false, null));
            stackPanel.Children.Add(rowButtons);
            grid.Children.Add(CreateCard(stackPanel));
            StackPanel colorPanel = new StackPanel();
            colorPanel.Children.Add(CreateHeading(Lang.T(Resources.Strings.CPp(), Resources.Strings.CPQ())));
            CheckBox checkBox = new CheckBox();
            checkBox.Content = Lang.T(Resources.Strings.CPq(), Resources.Strings.CPR());
            // The initial checked state comes from isFlagChecked.
            checkBox.IsChecked = isFlagChecked;
            checkBox.Foreground = ToBrush(textColor);
            checkBox.FontSize = 12.0;
            checkBox.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
            checkBox.VerticalContentAlignment = VerticalAlignment.Center;
            checkBox.ToolTip = Lang.T(Resources.Strings.CPr(), Resources.Strings.CPS());
            // The checkbox is stored on ListActions so its handlers can read the box state when
            // they run.
            actions.Box = checkBox;
            actions.Box.Click += actions.OnColorToggle;
            colorPanel.Children.Add(actions.Box);
            colorPanel.Children.Add(CreateCaption(Lang.T(Resources.Strings.CPs(), Resources.Strings.CPT())));
            StackPanel colorButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
            };
            // These buttons reuse the labels of the two row buttons above but are bound to
            // ResetFilters and ApplyCheckedColors.
            colorButtons.Children.Add(CreateButton(Lang.T(Resources.Strings.CPn(), Resources.Strings.CPO()), actions.ResetFilters, false, null));
            colorButtons.Children.Add(CreateButton(Lang.T(Resources.Strings.CPo(), Resources.Strings.CPP()), actions.ApplyCheckedColors, false, null));
            colorPanel.Children.Add(colorButtons);
            Border colorCard = CreateCard(colorPanel);
            Grid.SetRow(colorCard, 1);
            grid.Children.Add(colorCard);
            groupPanel = new StackPanel();
            // WrapInScrollViewer also records the viewer in scrollPairs, so AlignScrollbarGutter
            // can pad it.
            ScrollViewer groupScroll = WrapInScrollViewer(groupPanel);
            groupScroll.MaxHeight = 360.0;
            Grid.SetRow(groupScroll, 2);
            grid.Children.Add(groupScroll);
            StackPanel reloadPanel = new StackPanel();
            reloadPanel.Children.Add(CreateHeading(Lang.T(Resources.Strings.CPt(), Resources.Strings.CPU())));
            TextBlock textBlock = CreateCaption(Lang.T(Resources.Strings.CPu(), Resources.Strings.CPV()));
            textBlock.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
            reloadPanel.Children.Add(textBlock);
            StackPanel reloadButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            reloadButtons.Children.Add(CreateButton(Lang.T(Resources.Strings.CPv(), Resources.Strings.CPW()), ReloadFromRevit, true, null));
            reloadButtons.Children.Add(CreateButton(Lang.T(Resources.Strings.CPw(), Resources.Strings.CPX()), actions.CheckAllRows, false, null));
            reloadPanel.Children.Add(reloadButtons);
            Border reloadCard = CreateCard(reloadPanel);
            reloadCard.Margin = new Thickness(0.0, 8.0, 0.0, 8.0);
            // The row is assigned even when the card is not added, which costs nothing.
            Grid.SetRow(reloadCard, 3);
            if (SceneManager.HasRevit)
            {
                grid.Children.Add(reloadCard);
            }
            extraPanel = new StackPanel();
            ScrollViewer extraScroll = WrapInScrollViewer(extraPanel);
            extraScroll.MaxHeight = 300.0;
            Grid.SetRow(extraScroll, 4);
            if (SceneManager.HasRevit)
            {
                grid.Children.Add(extraScroll);
            }
            return new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = scrollPadding,
                Content = grid
            };
        }

        /// <summary>
        /// Returns only the given row when its key is not in collapsedNames, or when at most one
        /// name is collapsed. Otherwise it returns every row that passes IsNameHidden. For example,
        /// with collapsedNames {A, B}, row C gives [C], while row A gives all matching rows.
        /// </summary>
        private List<GroupRow> GetRelatedRows(GroupRow row)
        {
            if (!collapsedNames.Contains(row.Key) || collapsedNames.Count <= 1)
            {
                return new List<GroupRow>
                {
                    row
                };
            }
            return groupRows.Where(IsNameHidden).ToList();
        }

        /// <summary>
        /// Paints rows whose key is in collapsedNames with selectedColor and all others with
        /// cardBackground. Call it after collapsedNames changes so the highlight matches.
        /// </summary>
        private void RefreshRowColors()
        {
            foreach (GroupRow row in groupRows)
            {
                row.RowGrid.Background = (collapsedNames.Contains(row.Key) ? ToBrush(selectedColor) : ToBrush(cardBackground));
            }
        }

        /// <summary>
        /// Rebuilds the level combo. Item 0 is the whole-model entry, and then there is one item
        /// per scene.Statistics entry, in order. Each label shows the stored value plus
        /// scene.OriginZ, while ApplySelectedLevelRange works with the stored value alone.
        /// </summary>
        private void RefreshLevelList()
        {
            MeshModel scene = sceneHost.Scene;
            if (modeCombo == null || scene == null)
            {
                return;
            }
            // While isLoaded is true, ApplySelectedLevelRange does nothing, so the selection
            // changes raised here by Clear and SelectedIndex don't apply a height range.
            isLoaded = true;
            modeCombo.Items.Clear();
            modeCombo.Items.Add(Lang.T(Resources.Strings.CPx(), Resources.Strings.CPY()));
            foreach (KeyValuePair<string, double> level in scene.Statistics)
            {
                modeCombo.Items.Add(level.Key + Resources.Strings.gn() + ProjUnits.Len(level.Value + scene.OriginZ, true) + Resources.Strings.bA());
            }
            modeCombo.SelectedIndex = 0;
            // The combo stays enabled only when there is at least one level to choose.
            modeCombo.IsEnabled = scene.Statistics.Count > 0;
            isLoaded = false;
        }

        /// <summary>
        /// Maps the combo selection to a box height range. Item 0 clears the range. Item k picks
        /// level k - 1: the bottom is its value minus 0.1, and the top is the next level's value
        /// plus 0.1. For the last level, the top is the larger of scene.MaxZ and the level value
        /// plus 10. Example: with levels 0, 3.5 and 7, item 2 gives 3.4 to 7.1. Item 3 gives 6.9 to
        /// 12 when MaxZ is 12, and 6.9 to 17 when MaxZ is 5.
        /// </summary>
        private void ApplySelectedLevelRange()
        {
            MeshModel scene = sceneHost.Scene;
            if (!isLoaded && scene != null && modeCombo.SelectedIndex >= 0)
            {
                int levelIndex = modeCombo.SelectedIndex - 1;
                if (levelIndex < 0)
                {
                    sceneHost.SetBoxHeightRange(null, null);
                    return;
                }
                double elevation = scene.Statistics[levelIndex].Value;
                double top = ((levelIndex + 1 < scene.Statistics.Count) ? (scene.Statistics[levelIndex + 1].Value + 0.1) : Math.Max(scene.MaxZ, elevation + 10.0));
                sceneHost.SetBoxHeightRange(elevation - 0.1, top);
            }
        }

        /// <summary>
        /// Rebuilds footerPanel with one line per entry in Sources. Sources that own no bound index
        /// get a plain text line. The others get a colour swatch and a checkbox that is checked
        /// unless all their rows are hidden. It also refreshes countText, and then enables range
        /// selection across the checkboxes.
        /// </summary>
        private void RefreshRows()
        {
            CheckStateUpdater updater = new CheckStateUpdater();
            updater.View = this;
            updater.Scene = sceneHost.Scene;
            if (footerPanel == null || updater.Scene == null)
            {
                return;
            }
            footerPanel.Children.Clear();
            // Groups the bound indexes 0 to Bounds.Count - 1 by updater.GetGroupId. Example: group
            // ids 0, 0 and 2 for indexes 0, 1 and 2 give {0: [0, 1], 2: [2]}, so source 1 then
            // gets the text-only line.
            Dictionary<int, List<int>> rowsByGroup = Enumerable.Range(0, updater.Scene.Bounds.Count).GroupBy(updater.GetGroupId).ToDictionary((IGrouping<int, int> g) => g.Key, (IGrouping<int, int> g) => g.ToList());
            if (countText != null)
            {
                int hiddenCount = updater.Scene.Sources.Count((PartInfo part) => part.IsHidden);
                int selectedCount = updater.Scene.Sources.Count((PartInfo part) => part.IsSelected);
                // With SceneManager.HasRevit the count shows hidden sources; otherwise it shows
                // selected sources.
                countText.Text = (SceneManager.HasRevit ? Lang.T(Resources.Strings.CpA() + hiddenCount + Resources.Strings.Tb(), Resources.Strings.Cpa() + hiddenCount + Resources.Strings.aHg()) : Lang.T(Resources.Strings.CPy() + selectedCount + Resources.Strings.Tb(), Resources.Strings.CPZ() + selectedCount + Resources.Strings.CPz()));
            }
            updater.Boxes = new List<CheckBox>();
            updater.RowGroups = new List<List<int>>();
            for (int i = 0; i < updater.Scene.Sources.Count; i++)
            {
                SubgroupToggle toggle = new SubgroupToggle();
                toggle.Owner = updater;
                PartInfo node = toggle.Owner.Scene.Sources[i];
                // When this source has no entry in rowsByGroup, toggle.Rows is left null and the
                // source is shown as text only, without a checkbox.
                if (!rowsByGroup.TryGetValue(i, out toggle.Rows))
                {
                    TextBlock emptyText = new TextBlock
                    {
                        Text = ((node.IsHidden ? Resources.Strings.bDc() : (node.IsSelected ? Resources.Strings.CpB() : Resources.Strings.aau())) + node.Title + Resources.Strings.gT()),
                        Foreground = ToBrush(detailForeground),
                        FontSize = 12.0,
                        Margin = new Thickness(20.0, 2.0, 0.0, 2.0),
                        ToolTip = Lang.T(Resources.Strings.Cpb(), Resources.Strings.CpC())
                    };
                    emptyText.Inlines.Add(new Run(Resources.Strings.v())
                    {
                        FontSize = 11.0
                    });
                    footerPanel.Children.Add(emptyText);
                    continue;
                }
                CheckBox box = new CheckBox();
                // A single visible row is enough to leave the box checked.
                box.IsChecked = !toggle.Rows.All(sceneHost.IsHidden);
                box.Foreground = ToBrush(textColor);
                box.FontSize = 12.0;
                box.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);
                box.VerticalAlignment = VerticalAlignment.Center;
                toggle.Box = box;
                TextBlock textBlock = new TextBlock
                {
                    Text = ((node.IsHidden ? Resources.Strings.bDc() : (node.IsSelected ? Resources.Strings.CpB() : Resources.Strings.aau())) + node.Title + Resources.Strings.gT())
                };
                // The row count is appended as a separate, smaller run in the detail colour.
                textBlock.Inlines.Add(new Run(toggle.Rows.Count.ToString(Resources.Strings.zJ()))
                {
                    Foreground = ToBrush(detailForeground),
                    FontSize = 11.0
                });
                toggle.Box.Content = textBlock;
                toggle.Box.Click += toggle.OnBoxToggled;
                // Boxes and RowGroups are appended together, so the same position refers to the
                // same source. Text-only sources are skipped in both lists.
                toggle.Owner.Boxes.Add(toggle.Box);
                toggle.Owner.RowGroups.Add(toggle.Rows);
                toggle.Key = GetNodeLabel(node);
                // The swatch colour is looked up by the node label in colorByKey. With no stored
                // colour the swatch is transparent.
                bool hasColor = colorByKey.TryGetValue(toggle.Key, out var color);
                toggle.Border = new Border
                {
                    Width = 14.0,
                    Height = 14.0,
                    CornerRadius = new CornerRadius(3.0),
                    BorderBrush = ToBrush(detailForeground),
                    BorderThickness = new Thickness(1.0),
                    Cursor = Cursors.Hand,
                    Background = (hasColor ? ToBrush(color) : Brushes.Transparent),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
                    ToolTip = Lang.T(Resources.Strings.Cpc(), Resources.Strings.CpD())
                };
                toggle.Border.MouseLeftButtonUp += toggle.OnBorderClick;
                StackPanel rowPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                rowPanel.Children.Add(toggle.Border);
                rowPanel.Children.Add(toggle.Box);
                footerPanel.Children.Add(rowPanel);
            }
            // SetRowsChecked receives the range of boxes picked through AttachRangeSelection and
            // works on the RowGroups at the same positions.
            AttachRangeSelection(Resources.Strings.Cpd(), updater.Boxes, updater.SetRowsChecked);
        }

        /// <summary>
        /// Creates count colours. The hue starts at a random value and moves by about 0.618 each
        /// time, which spreads neighbouring colours across the wheel. Example: a start of 0.1 gives
        /// hues 0.718, 0.336 and 0.954. A count of 0 or less gives an empty list. Because a new
        /// Random is used, each call returns a different palette.
        /// </summary>
        private static List<Color> GeneratePalette(int count)
        {
            List<Color> palette = new List<Color>();
            double hue = new Random().NextDouble();
            for (int i = 0; i < count; i++)
            {
                hue = (hue + 0.618033988749895) % 1.0;
                double saturation = ((i % 2 == 0) ? 0.65 : 0.5);
                double value = ((i % 3 == 0) ? 0.95 : 0.82);
                // HSV to RGB: hue, saturation (0.65 on even i, 0.5 on odd i) and value (0.95
                // when i is a multiple of 3, else 0.82). sextant is the sixth of the wheel and
                // fraction the position within it. Example: hue 0.25, s 0.65, v 0.95 gives
                // sextant 1 and f 0.5, so RGB is (0.641, 0.95, 0.3325), which is (163, 242, 84).
                double scaledHue = hue * 6.0;
                // hue stays in [0, 1) because of the % 1.0 step, so sextant is 0 to 5; the % 6
                // keeps it in that range either way.
                int sextant = (int)Math.Floor(scaledHue) % 6;
                double fraction = scaledHue - Math.Floor(scaledHue);
                double p = value * (1.0 - saturation);
                double q = value * (1.0 - saturation * fraction);
                double t = value * (1.0 - saturation * (1.0 - fraction));
                double red;
                double green;
                double blue;
                switch (sextant)
                {
                    case 0:
                        red = value;
                        green = t;
                        blue = p;
                        break;
                    case 1:
                        red = q;
                        green = value;
                        blue = p;
                        break;
                    case 2:
                        red = p;
                        green = value;
                        blue = t;
                        break;
                    case 3:
                        red = p;
                        green = q;
                        blue = value;
                        break;
                    case 4:
                        red = t;
                        green = p;
                        blue = value;
                        break;
                    default:
                        red = value;
                        green = p;
                        blue = q;
                        break;
                }
                // The casts truncate rather than round, so 0.82 becomes 209 and 1.0 becomes 255.
                palette.Add(Color.FromRgb((byte)(red * 255.0), (byte)(green * 255.0), (byte)(blue * 255.0)));
            }
            return palette;
        }

        /// <summary>
        /// Opens a context menu at the target border. It holds one 20-pixel swatch per hex string
        /// in fieldNames and a clear item. All pick handlers share one ColorResetHandler as Owner,
        /// which holds the key, the border and the menu for them. A width of 182 fits seven
        /// swatches per line, each 26 pixels including margins.
        /// </summary>
        private void ShowColorMenu(string key, Border target)
        {
            ColorResetHandler reset = new ColorResetHandler();
            reset.View = this;
            reset.Key = key;
            reset.Border = target;
            reset.Menu = new ContextMenu();
            WrapPanel wrapPanel = new WrapPanel
            {
                Width = 182.0
            };
            foreach (string hex in fieldNames)
            {
                ColorPickHandler pick = new ColorPickHandler();
                pick.Owner = reset;
                pick.Color = ParseColor(hex);
                Border border = new Border
                {
                    Width = 20.0,
                    Height = 20.0,
                    Margin = new Thickness(3.0),
                    CornerRadius = new CornerRadius(3.0),
                    Background = ToBrush(pick.Color),
                    Cursor = Cursors.Hand
                };
                border.MouseLeftButtonUp += pick.OnPickColor;
                wrapPanel.Children.Add(border);
            }
            // StaysOpenOnClick stops a click on the swatch item itself from closing the menu.
            reset.Menu.Items.Add(new MenuItem
            {
                Header = wrapPanel,
                StaysOpenOnClick = true
            });
            MenuItem clearItem = new MenuItem();
            clearItem.Header = Lang.T(Resources.Strings.CPn(), Resources.Strings.CPO());
            clearItem.Click += reset.OnClearColor;
            reset.Menu.Items.Add(clearItem);
            reset.Menu.PlacementTarget = reset.Border;
            reset.Menu.IsOpen = true;
        }

        /// <summary>
        /// Recomputes every checkbox from sceneHost.IsHidden. A group row is checked unless all of
        /// its members are hidden.
        /// </summary>
        private void SyncCheckStates()
        {
            foreach (GroupRow row in groupRows)
            {
                row.RowCheck.IsChecked = !row.MemberIndexes.All(sceneHost.IsHidden);
            }
            foreach (EntryState entry in entries)
            {
                if (entry.Toggle != null && entry.Indexes.Count > 0)
                {
                    // Indexes must be non-empty here, because All() is true on an empty set
                    // and would mark the entry suppressed. Entries without elements keep their
                    // current state.
                    entry.IsSuppressed = entry.Indexes.All(sceneHost.IsHidden);
                    entry.Toggle.IsChecked = !entry.IsSuppressed;
                }
            }
        }

        /// <summary>
        /// Each viewer gets its own ScrollForwarder for scroll, size and mouse wheel events. The
        /// viewer and content pair is kept in scrollPairs for AlignScrollbarGutter.
        /// </summary>
        private ScrollViewer WrapInScrollViewer(FrameworkElement content)
        {
            ScrollForwarder forwarder = new ScrollForwarder();
            forwarder.View = this;
            forwarder.Viewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = content
            };
            scrollPairs.Add(new KeyValuePair<ScrollViewer, FrameworkElement>(forwarder.Viewer, content));
            forwarder.Viewer.ScrollChanged += forwarder.OnScrollChanged;
            forwarder.Viewer.SizeChanged += forwarder.OnSizeChanged;
            forwarder.Viewer.PreviewMouseWheel += forwarder.OnPreviewWheel;
            return forwarder.Viewer;
        }

        /// <summary>
        /// Measures the scrollbar width from any viewer that shows a vertical bar; the last one
        /// found wins, and the 1-pixel threshold ignores rounding. Then it adds that width as a
        /// right margin to the content of viewers without a bar, so all columns line up. If no bar
        /// is visible, the previous scrollBarWidth is reused.
        /// </summary>
        private void AlignScrollbarGutter()
        {
            foreach (KeyValuePair<ScrollViewer, FrameworkElement> pair in scrollPairs)
            {
                if (pair.Key.ComputedVerticalScrollBarVisibility == Visibility.Visible && pair.Key.ActualWidth > pair.Key.ViewportWidth + 1.0)
                {
                    scrollBarWidth = pair.Key.ActualWidth - pair.Key.ViewportWidth;
                }
            }
            foreach (KeyValuePair<ScrollViewer, FrameworkElement> pair in scrollPairs)
            {
                Thickness margin = new Thickness(0.0, 0.0, (pair.Key.ComputedVerticalScrollBarVisibility == Visibility.Visible) ? 0.0 : scrollBarWidth, 0.0);
                // The margin is only set when it differs, so an unchanged margin doesn't trigger
                // another layout pass and SizeChanged round.
                if (pair.Value.Margin != margin)
                {
                    pair.Value.Margin = margin;
                }
            }
        }

        /// <summary>
        /// Swaps the entry with the one at index + offset. Example: [A, B, C] with MoveSection(C,
        /// -1) gives [A, C, B]. The call does nothing when the entry is missing or the target is
        /// out of range. After a swap, filter visibility, slot rows, check states, footer rows and
        /// colours are all rebuilt so they follow the new order.
        /// </summary>
        private void MoveSection(EntryState entry, int offset)
        {
            int index = entries.IndexOf(entry);
            int target = index + offset;
            if (index >= 0 && target >= 0 && target < entries.Count)
            {
                entries[index] = entries[target];
                entries[target] = entry;
                ApplyFilterVisibility();
                RebuildSlotRows();
                SyncCheckStates();
                RefreshRows();
                ApplyColorBuffer();
            }
        }

        private void ReloadFromRevit()
        {
            // The status text is set before the work is handed to SceneManager.Post.
            SetStatus(Lang.T(Resources.Strings.CpE(), Resources.Strings.Cpe()));
            // SyncWithRevit is not called directly. It is queued through SceneManager.Post and
            // runs when that queue handles it.
            SceneManager.Post(SyncWithRevit);
        }
    }
}
