/*
 * Builds the rows and menus of a settings panel and links them to scene data. RebuildSlotRows
 * draws one row per item in entries, with move arrows, a check box, a colour swatch, a name with a
 * count and a weight slider. RebuildGroups groups the scene's bounds by a label and draws one row
 * per group. ShowSlotMenu and ShowGroupMenu open colour pickers anchored on a row's swatch.
 * BuildOptionsPanel creates the hint label and the reset button, and ApplyMatches later writes to
 * them. ApplyMatches dereferences hintLabel without a check, so BuildOptionsPanel has to run
 * before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QUANOVIO.Shared;
using Strings = Resources.Strings;

namespace App.Geometry
{
    internal sealed partial class BackgroundSettingsPanel
    {
        /// <summary>
        /// Rebuilds one row per entry and stores the row's check box and swatch on the entry, as
        /// Toggle and Frame, so later code can reach them. Each row gets its own ItemHandlers that
        /// carries Owner and Item into the event callbacks.
        /// </summary>
        private void RebuildSlotRows()
        {
            // SaveFilters is called before the panel check, so it runs even when extraPanel is
            // null and nothing gets rebuilt.
            SaveFilters();
            if (extraPanel == null) return;
            extraPanel.Children.Clear();
            // An empty list shows only a caption and returns before AttachRangeSelection, so the bulk
            // selection is not rebound.
            if (entries.Count == 0)
            {
                extraPanel.Children.Add(CreateCaption(Lang.T(Strings.Cpo(), Strings.CpP())));
                return;
            }

            foreach (EntryState entry in entries)
            {
                ItemHandlers handlers = new ItemHandlers();
                handlers.Owner = this;
                handlers.Item = entry;

                // Six columns: the check box stays in column 0 because it never calls SetColumn.
                // The swatch goes in 1, the name in the star column 2, the arrows in 3, the
                // single-item glyph in 4 and the slider in 5.
                Grid row = new Grid() { Margin = new Thickness(0, 0, 0, 2), Background = ToBrush(cardBackground) };
                row.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

                // Up / down arrows that move the entry within the list.
                int index = entries.IndexOf(handlers.Item);
                // IndexOf is called once per row, so it decides which arrows are enabled from the
                // entry's current position in the list.
                StackPanel moveButtons = new StackPanel()
                {
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
                };
                // Direction -1 moves up and +1 moves down. With three entries, the first row has
                // only "down" enabled, the last has only "up", and the middle row has both.
                foreach (int direction in new int[] { -1, 1 })
                {
                    ItemMenuHandler move = new ItemMenuHandler();
                    move.Handlers = handlers;
                    move.Index = direction;
                    bool enabled = move.Index < 0 ? index > 0 : index < entries.Count - 1;
                    TextBlock arrow = new TextBlock()
                    {
                        Text = move.Index < 0 ? Strings.CpQ() : Strings.Cpp(),
                        FontFamily = new FontFamily(Strings.Cnv()),
                        FontSize = 12,
                        Foreground = ToBrush(enabled ? textColor : detailForeground),
                        Opacity = enabled ? 1 : 0.35,
                        Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
                        Padding = new Thickness(4, 0, 4, 0),
                        Background = Brushes.Transparent,
                        ToolTip = move.Index < 0
                            ? Lang.T(Strings.Cpr(), Strings.CpS())
                            : Lang.T(Strings.Cpq(), Strings.CpR())
                    };
                    // Only enabled arrows get a click handler. A disabled arrow is drawn dimmed at
                    // 0.35 opacity with an arrow cursor and ignores clicks.
                    if (enabled) arrow.MouseLeftButtonUp += move.OnMenuClick;
                    moveButtons.Children.Add(arrow);
                }
                Grid.SetColumn(moveButtons, 3);
                row.Children.Add(moveButtons);

                // The check box is inverted against the entry: it is ticked when IsSuppressed is
                // false.
                handlers.CheckBox = new CheckBox()
                {
                    IsChecked = !handlers.Item.IsSuppressed,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 6, 6, 6),
                    ToolTip = Lang.T(Strings.Cps(), Strings.bJL())
                };
                handlers.CheckBox.Click += handlers.OnCheckChanged;
                row.Children.Add(handlers.CheckBox);
                // AttachRangeSelection later collects these stored check boxes, in list order.
                handlers.Item.Toggle = handlers.CheckBox;

                // The swatch is filled with the override colour if there is one and is transparent
                // otherwise.
                Border swatch = new Border()
                {
                    Width = 16, Height = 16, CornerRadius = new CornerRadius(3),
                    BorderBrush = ToBrush(detailForeground), BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Background = handlers.Item.OverrideColor.HasValue
                        ? ToBrush(handlers.Item.OverrideColor.Value) : Brushes.Transparent,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = Lang.T(Strings.bUx(), Strings.buP())
                };
                swatch.MouseLeftButtonUp += handlers.OnItemClick;
                Grid.SetColumn(swatch, 1);
                row.Children.Add(swatch);
                // ShowSlotMenu uses this stored swatch as the menu's placement target.
                handlers.Item.Frame = swatch;

                TextBlock name = new TextBlock()
                {
                    Text = handlers.Item.Name + Strings.gT(), Foreground = ToBrush(textColor), FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = handlers.Item.Name
                };
                // The member count goes after the name and the separator text as a smaller, dimmer
                // Run, so only the name part takes the main foreground.
                name.Inlines.Add(new Run(handlers.Item.Indexes.Count.ToString(Strings.zJ()))
                {
                    Foreground = ToBrush(detailForeground), FontSize = 11
                });
                Grid.SetColumn(name, 2);
                row.Children.Add(name);

                // The slider shows the weight inverted: an OverrideWeight of 30 gives a value of
                // 70, and 0 gives 100. It snaps to steps of 10 between 10 and 100, and the tooltip
                // shows the same inverted number.
                handlers.Slider = new Slider()
                {
                    Minimum = 10, Maximum = 100,
                    Value = 100 - handlers.Item.OverrideWeight,
                    Width = 80, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 8, 0),
                    IsSnapToTickEnabled = true, TickFrequency = 10,
                    ToolTip = Lang.T(Strings.CpT(), Strings.Cpt()) + (100 - handlers.Item.OverrideWeight).ToString() + Strings.Sd()
                };
                handlers.Slider.ValueChanged += handlers.OnSliderChanged;
                Grid.SetColumn(handlers.Slider, 5);
                row.Children.Add(handlers.Slider);

                TextBlock single = new TextBlock()
                {
                    Text = Strings.CpU(), FontFamily = new FontFamily(Strings.Cnv()), FontSize = 10,
                    Foreground = ToBrush(detailForeground), Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0),
                    ToolTip = Lang.T(Strings.Zx(), Strings.Cjl())
                };
                single.MouseLeftButtonUp += handlers.OnSingleItemClick;
                Grid.SetColumn(single, 4);
                row.Children.Add(single);

                extraPanel.Children.Add(row);
            }

            // The bulk selection is bound to the check boxes in row order, with RemoveFilters as
            // its callback. This only happens when at least one row exists.
            AttachRangeSelection(Strings.Cpu(), entries.Select(e => e.Toggle).ToList(), RemoveFilters);
        }

        /// <summary>
        /// Opens a colour menu for one entry. Every swatch's ApplyColorHandler shares one
        /// ClearColorHandler, which holds the entry, the owner and the menu.
        /// </summary>
        private void ShowSlotMenu(EntryState entry)
        {
            ClearColorHandler menuHandler = new ClearColorHandler();
            menuHandler.Item = entry;
            menuHandler.Owner = this;
            menuHandler.Menu = new ContextMenu();

            WrapPanel swatches = new WrapPanel() { Width = 182 };
            // Each string in fieldNames is turned into a colour with ParseColor and becomes one
            // 20×20 clickable swatch.
            foreach (string hex in fieldNames)
            {
                ApplyColorHandler apply = new ApplyColorHandler();
                apply.Handlers = menuHandler;
                apply.Color = ParseColor(hex);
                Border sw = new Border()
                {
                    Width = 20, Height = 20, Margin = new Thickness(3), CornerRadius = new CornerRadius(3),
                    Background = ToBrush(apply.Color), Cursor = Cursors.Hand
                };
                sw.MouseLeftButtonUp += apply.OnApplyColor;
                swatches.Children.Add(sw);
            }
            // The swatch strip sits inside a single menu item with StaysOpenOnClick set, so a
            // click on the item itself does not close the menu.
            menuHandler.Menu.Items.Add(new MenuItem() { Header = swatches, StaysOpenOnClick = true });

            MenuItem clear = new MenuItem() { Header = Lang.T(Strings.CPn(), Strings.CPO()) };
            clear.Click += menuHandler.OnClearColor;
            menuHandler.Menu.Items.Add(clear);

            // The menu opens at once, anchored to the entry's Frame, which RebuildSlotRows set.
            menuHandler.Menu.PlacementTarget = menuHandler.Item.Frame;
            menuHandler.Menu.IsOpen = true;
        }

        /// <summary>
        /// Rebuilds the group list. Indexes 0 to Bounds.Count-1 are grouped by helper.GetLabel and
        /// sorted by label. For labels A, B, A on indexes 0, 1, 2 this gives row A with members [0,
        /// 2] and row B with [1].
        /// </summary>
        private void RebuildGroups()
        {
            GroupHelper helper = new GroupHelper();
            helper.Owner = this;
            // The panel and groupRows are cleared before the scene check, so a null scene leaves
            // an empty list rather than stale rows.
            groupPanel.Children.Clear();
            groupRows.Clear();
            helper.Source = sceneHost.Scene;
            if (helper.Source == null) return;

            // RefreshLevelList and RefreshRows run before the grouping, whenever a scene exists.
            RefreshLevelList();
            RefreshRows();

            foreach (IGrouping<string, int> group in Enumerable.Range(0, helper.Source.Bounds.Count)
                         .GroupBy(helper.GetLabel)
                         .OrderBy(g => g.Key))
            {
                RowHandlers handlers = new RowHandlers();
                handlers.Helper = helper;
                // Each row keeps its member indexes as a list. Because the list comes from
                // GroupBy, it always holds at least one index.
                handlers.Row = new GroupRow() { Key = group.Key, MemberIndexes = group.ToList() };
                handlers.Name = handlers.Row.Key;

                handlers.Grid = new Grid()
                {
                    Margin = new Thickness(0, 0, 0, 2), Background = ToBrush(cardBackground), Cursor = Cursors.Hand
                };
                handlers.Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                handlers.Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                handlers.Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                handlers.Grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                handlers.Row.RowGrid = handlers.Grid;

                // The check box is ticked unless every member is hidden. A group with one visible
                // member out of three is shown as ticked.
                handlers.CheckBox = new CheckBox()
                {
                    IsChecked = !handlers.Row.MemberIndexes.All(sceneHost.IsHidden),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 6, 6, 6)
                };
                handlers.CheckBox.Click += handlers.OnGroupCheck;
                handlers.Grid.Children.Add(handlers.CheckBox);
                handlers.Row.RowCheck = handlers.CheckBox;

                // When the name has no stored colour, TryGetValue leaves color null and the swatch
                // is transparent.
                Color? color;
                colorByName.TryGetValue(handlers.Name, out color);
                handlers.Border = new Border()
                {
                    Width = 16, Height = 16, CornerRadius = new CornerRadius(3),
                    BorderBrush = ToBrush(detailForeground), BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Background = color.HasValue ? ToBrush(color.Value) : Brushes.Transparent,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = Lang.T(Strings.bUx(), Strings.buP())
                };
                handlers.Border.MouseLeftButtonUp += handlers.OnRowClick;
                Grid.SetColumn(handlers.Border, 1);
                handlers.Grid.Children.Add(handlers.Border);
                handlers.Row.RowBorder = handlers.Border;

                TextBlock label = new TextBlock()
                {
                    Text = handlers.Name + Strings.gT(), Foreground = ToBrush(textColor), FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
                };
                label.Inlines.Add(new Run(handlers.Row.MemberIndexes.Count.ToString(Strings.zJ()))
                {
                    Foreground = ToBrush(detailForeground), FontSize = 11
                });
                Grid.SetColumn(label, 2);
                handlers.Grid.Children.Add(label);

                // When the name has no stored weight, weight stays 0 and the slider starts at 100.
                int weight;
                sliderValueByName.TryGetValue(handlers.Name, out weight);
                handlers.Slider = new Slider()
                {
                    Minimum = 10, Maximum = 100,
                    Value = 100 - weight,
                    Width = 80, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 8, 0),
                    IsSnapToTickEnabled = true, TickFrequency = 10,
                    ToolTip = Lang.T(Strings.CpT(), Strings.Cpt()) + (100 - weight).ToString() + Strings.Sd()
                };
                handlers.Slider.ValueChanged += handlers.OnRowSliderChanged;
                Grid.SetColumn(handlers.Slider, 3);
                handlers.Grid.Children.Add(handlers.Slider);
                handlers.Row.RowSlider = handlers.Slider;

                // The whole row grid takes a mouse-down for selection, separately from the
                // swatch's mouse-up handler.
                handlers.Grid.MouseLeftButtonDown += handlers.OnRowSelect;
                groupPanel.Children.Add(handlers.Grid);
                groupRows.Add(handlers.Row);
            }

            // Runs after every row is built and removes each name for which helper.IsNameAvailable
            // returns true.
            collapsedNames.RemoveWhere(helper.IsNameAvailable);
            RefreshRowColors();
            // The bulk selection is bound to the group check boxes in sorted label order, with
            // helper.SetRowsChecked as the callback.
            AttachRangeSelection(Strings.x(), groupRows.Select(r => r.RowCheck).ToList(), helper.SetRowsChecked);
        }

        /// <summary>
        /// Works like ShowSlotMenu, but colour changes apply to the rows returned by
        /// GetRelatedRows, and the menu is anchored on the clicked row's swatch.
        /// </summary>
        private void ShowGroupMenu(GroupRow row)
        {
            ColorClearHandler clearHandler = new ColorClearHandler();
            clearHandler.Owner = this;
            clearHandler.Rows = GetRelatedRows(row);
            clearHandler.Menu = new ContextMenu();

            WrapPanel swatches = new WrapPanel() { Width = 182 };
            foreach (string hex in fieldNames)
            {
                ColorApplyHandler apply = new ColorApplyHandler();
                apply.Handler = clearHandler;
                apply.Color = ParseColor(hex);
                Border sw = new Border()
                {
                    Width = 20, Height = 20, Margin = new Thickness(3), CornerRadius = new CornerRadius(3),
                    Background = ToBrush(apply.Color), Cursor = Cursors.Hand
                };
                sw.MouseLeftButtonUp += apply.OnApplyColor;
                swatches.Children.Add(sw);
            }
            clearHandler.Menu.Items.Add(new MenuItem() { Header = swatches, StaysOpenOnClick = true });

            MenuItem clear = new MenuItem() { Header = Lang.T(Strings.CPn(), Strings.CPO()) };
            clear.Click += clearHandler.OnClearColor;
            clearHandler.Menu.Items.Add(clear);

            clearHandler.Menu.PlacementTarget = row.RowBorder;
            clearHandler.Menu.IsOpen = true;
        }

        /// <summary>
        /// Builds the options card. It assigns hintLabel, pinCheck and resetButton to fields so
        /// that ApplyMatches and the handlers can update them after the build.
        /// </summary>
        private UIElement BuildOptionsPanel()
        {
            ToggleHandlers handlers = new ToggleHandlers();
            handlers.Owner = this;
            StackPanel root = new StackPanel();
            StackPanel content = new StackPanel();
            content.Children.Add(CreateHeading(Lang.T(Strings.CpV(), Strings.Cpv())));

            // Colour legend.
            foreach (KeyValuePair<Color, string> legend in new KeyValuePair<Color, string>[]
                     {
                         new KeyValuePair<Color, string>(neutralColor, Lang.T(Strings.ZW(), Strings.CpW())),
                         new KeyValuePair<Color, string>(inactiveColor, Lang.T(Strings.Ww(), Strings.BAe())),
                         new KeyValuePair<Color, string>(activeColor, Lang.T(Strings.Zx(), Strings.Cpw()))
                     })
            {
                StackPanel item = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                item.Children.Add(new Border()
                {
                    Width = 14, Height = 14, CornerRadius = new CornerRadius(3),
                    Background = ToBrush(legend.Key), Margin = new Thickness(0, 0, 8, 0)
                });
                item.Children.Add(new TextBlock() { Text = legend.Value, Foreground = ToBrush(textColor), FontSize = 12 });
                content.Children.Add(item);
            }

            // savedHint brings back the last hint that ApplyMatches wrote when the panel is
            // rebuilt. While it is null, the default text is shown.
            hintLabel = new TextBlock()
            {
                Foreground = ToBrush(detailForeground), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
                Text = savedHint ?? Lang.T(Strings.CpX(), Strings.Cpx())
            };
            content.Children.Add(hintLabel);

            // The pin box starts from the current forceMinAlpha value.
            pinCheck = new CheckBox()
            {
                Content = Lang.T(Strings.CpY(), Strings.Cpy()),
                IsChecked = forceMinAlpha,
                Foreground = ToBrush(textColor), FontSize = 12,
                Margin = new Thickness(0, 10, 0, 0)
            };
            pinCheck.Click += handlers.OnCheckToggle;
            content.Children.Add(pinCheck);

            WrapPanel buttons = new WrapPanel() { Margin = new Thickness(0, 10, 0, 0) };
            // Both button labels follow the current state: the first follows isAlternateMode and
            // the second follows isFilterActive, so a rebuild shows the mode that is already
            // active.
            handlers.Label = CreateButton(
                isAlternateMode ? Lang.T(Strings.CQA(), Strings.Cnt()) : Lang.T(Strings.CpZ(), Strings.Cpz()),
                handlers.ToggleSelectionMode, false, null);
            buttons.Children.Add(handlers.Label);
            resetButton = CreateButton(
                isFilterActive ? Lang.T(Strings.CQb(), Strings.CQC()) : Lang.T(Strings.CQa(), Strings.CQB()),
                handlers.ToggleSortOrder, false, null);
            buttons.Children.Add(resetButton);
            content.Children.Add(buttons);

            root.Children.Add(CreateCard(content));
            return root;
        }

        /// <summary>
        /// Matches resources to scene bounds and records each matched bounds index in idMap with
        /// the resource's Version. It then updates the hint and the reset button and recolours the
        /// scene.
        /// </summary>
        internal void ApplyMatches(List<ResourceInfo> resources)
        {
            MeshModel scene = sceneHost.Scene;
            if (scene == null) return;

            // Index parts by normalised path and by file name.
            Dictionary<string, int> indexByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // For each bounds entry, two keys are built: the normalised full path plus FirstKey,
            // and a prefixed file name without extension plus FirstKey. Because of the ContainsKey
            // checks, the first bounds index wins when two parts share a key.
            for (int i = 0; i < scene.Bounds.Count; i++)
            {
                PartBounds bounds = scene.Bounds[i];
                PartInfo part = scene.Sources[bounds.PartIndex];
                string path = NormalizePath(part.Code);
                if (path != null && !indexByKey.ContainsKey(path + Strings.gS() + bounds.FirstKey.ToString()))
                    indexByKey[path + Strings.gS() + bounds.FirstKey.ToString()] = i;
                string file = NormalizeFileName(part.Code);
                if (file != null && !indexByKey.ContainsKey(Strings.amB() + file + Strings.gS() + bounds.FirstKey.ToString()))
                    indexByKey[Strings.amB() + file + Strings.gS() + bounds.FirstKey.ToString()] = i;
            }

            // idMap is replaced on each call, so matches from an earlier call are dropped.
            idMap = new Dictionary<int, int>();
            // Versions are used directly as indexes into this three-slot array, so they are
            // expected to be 0, 1 or 2.
            int[] counts = new int[3];
            foreach (ResourceInfo resource in resources)
            {
                // A Version 1 resource is matched only by Name. Any other version tries
                // Description first and then Name.
                foreach (string value in resource.Version == 1
                             ? new string[] { resource.Name }
                             : new string[] { resource.Description, resource.Name })
                {
                    int index;
                    // Because && binds tighter than ||, the path key is tried first. The file-name
                    // key is tried only when the path lookup fails, and index comes from whichever
                    // lookup succeeded.
                    if (NormalizePath(value) != null
                            && indexByKey.TryGetValue(NormalizePath(value) + Strings.gS() + resource.Sequence.ToString(), out index)
                        || NormalizeFileName(value) != null
                            && indexByKey.TryGetValue(Strings.amB() + NormalizeFileName(value) + Strings.gS() + resource.Sequence.ToString(), out index))
                    {
                        // First match wins.
                        if (idMap.ContainsKey(index)) break;
                        // Recording a match also stops the search for this resource, so a matched
                        // Description means its Name is never tried.
                        idMap[index] = resource.Version;
                        counts[resource.Version]++;
                        break;
                    }
                }
            }

            string hint;
            // The hint lists the total and then the counts in the order version 0, version 2,
            // version 1. For example, three version-0, one version-1 and one version-2 matches
            // read as 5, 3, 1, 1.
            if (idMap.Count != 0)
            {
                string first = Strings.CQc() + idMap.Count.ToString(Strings.zJ())
                               + Strings.CQD() + counts[0].ToString(Strings.zJ())
                               + Strings.CQd() + counts[2].ToString(Strings.zJ())
                               + Strings.CKO() + counts[1].ToString(Strings.zJ());
                string second = idMap.Count.ToString(Strings.zJ())
                                + Strings.CQE() + counts[0].ToString(Strings.zJ())
                                + Strings.CQe() + counts[2].ToString(Strings.zJ())
                                + Strings.CQF() + counts[1].ToString(Strings.zJ());
                hint = Lang.T(first, second);
            }
            else
            {
                hint = Lang.T(Strings.CQf(), Strings.CQG());
            }
            hintLabel.Text = hint;
            // The hint is kept in savedHint so that BuildOptionsPanel can restore it after a
            // rebuild.
            savedHint = hintLabel.Text;
            isFilterActive = true;
            // The reset button is relabelled with the same text that BuildOptionsPanel uses when
            // isFilterActive is true. The code assumes the button's Child is a TextBlock.
            if (resetButton != null)
                ((TextBlock)resetButton.Child).Text = Lang.T(Strings.CQb(), Strings.CQC());
            // ApplyColorBuffer runs last, so it sees the new idMap and the filter flag.
            ApplyColorBuffer();
        }

        /// <summary>
        /// Returns null for null or empty input. Otherwise it resolves the value to a full path,
        /// with relative paths resolved against the current directory, and lowercases it. If
        /// GetFullPath throws, it falls back to the lowercased raw value, so a key is still
        /// produced.
        /// </summary>
        private static string NormalizePath(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            try
            {
                return System.IO.Path.GetFullPath(value).ToLowerInvariant();
            }
            catch
            {
                return value.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns the lowercased file name without its extension, so "C:\x\Part.STL" gives "part".
        /// It returns null for empty input or when the call throws, and then no file-name key is
        /// used.
        /// </summary>
        private static string NormalizeFileName(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            try
            {
                return System.IO.Path.GetFileNameWithoutExtension(value).ToLowerInvariant();
            }
            catch
            {
                return null;
            }
        }
    }
}
