using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Resources;
using QUANOVIO.SchedulePlus;
using QUANOVIO.Shared;

namespace App.Geometry
{
    internal sealed partial class BackgroundSettingsPanel
    {
        /// <summary>
        /// Rebuilds the grid rows from the full check list, keeping only the kinds whose filter box
        /// allows them. With no scene, the grid is still rebound to an empty list and the summary
        /// is still written.
        /// </summary>
        private void RebuildRows()
        {
            MeshModel scene = this.sceneHost?.Scene;
            rowItems = new List<BackgroundSettingsPanel.RowItem>();
            if (scene != null)
            {
                // Counts every check, including filtered ones, so a row's Number is its position
                // in the full list. Hidden checks leave gaps, for example rows 1, 2 and 5.
                int num = 0;
                foreach (CheckPair item in checks)
                {
                    num++;
                    // Exact checks are hidden only when exactCheckBox is explicitly unchecked, and
                    // the rest only when groupCheck is. A missing box or an indeterminate (null)
                    // state keeps the row.
                    if (!(!item.IsExact ? (groupCheck != null && groupCheck.IsChecked == false) : (exactCheckBox != null && exactCheckBox.IsChecked == false)))
                    {
                        // StartIndex and ItemCount are both used as indexes into scene.Bounds, so
                        // each must be below Bounds.Count or the indexer throws.
                        PartBounds first = scene.Bounds[item.StartIndex];
                        PartBounds second = scene.Bounds[item.ItemCount];
                        rowItems.Add(new BackgroundSettingsPanel.RowItem
                        {
                            Number = num,
                            Kind = GetLocalizedLabel(item.Kind),
                            Percent = ((!item.IsExact) ? item.Tolerance.ToString(Strings.Uc(), CultureInfo.InvariantCulture) : Strings.aaU()),
                            FirstId = first.FirstKey,
                            FirstCategory = ((scene.Sources[first.PartIndex].IsHidden || scene.Sources[first.PartIndex].IsSelected) ? Strings.p() : Strings.aau()) + first.Name,
                            AType = first.Description,
                            SecondId = second.FirstKey,
                            SecondCategory = ((scene.Sources[second.PartIndex].IsHidden || scene.Sources[second.PartIndex].IsSelected) ? Strings.p() : Strings.aau()) + second.Name,
                            BType = second.Description,
                            Element = item
                        });
                    }
                }
            }
            if (resultsGrid != null)
            {
                resultsGrid.ItemsSource = rowItems;
            }
            if (descriptionText != null)
            {
                // Counts the exact checks. The summary reports the total, the exact count, the
                // rest and the rows shown. For example, 10 checks with 3 exact give 7 others, and
                // the row count can be lower after filtering.
                int num = checks.Count((CheckPair check) => check.IsExact);
                descriptionText.Text = ((checks.Count == 0) ? Lang.T(Strings.Cot(), Strings.CoU()) : Lang.T(Strings.am() + checks.Count.ToString(Strings.zJ()) + Strings.Coq() + num.ToString(Strings.zJ()) + Strings.CoR() + (checks.Count - num).ToString(Strings.zJ()) + Strings.Cor() + rowItems.Count.ToString(Strings.zJ()) + Strings.QW(), checks.Count.ToString(Strings.zJ()) + Strings.CoS() + num.ToString(Strings.zJ()) + Strings.Cos() + (checks.Count - num).ToString(Strings.zJ()) + Strings.CoT() + rowItems.Count.ToString(Strings.zJ())));
            }
        }

        /// <summary>
        /// Works on every row currently shown after filtering, not on the grid's own selection.
        /// With no rows, only a message is shown and the scene selection is left as it was.
        /// </summary>
        private void SelectCheckedInScene()
        {
            List<CheckPair> sel = (from row in rowItems select row.Element).ToList<CheckPair>();
            bool flag = sel.Count == 0;
            if (flag)
            {
                countBlock.Text = Lang.T(Strings.Cou(), Strings.CoV());
            }
            else
            {
                // Each pair adds both of its element indexes. Distinct drops elements shared by
                // several pairs, so each is selected once.
                this.sceneHost.SetSelection(sel.SelectMany((CheckPair check) => new int[]
                {
                    check.StartIndex,
                    check.ItemCount
                }).Distinct<int>(), false);
                this.sceneHost.ExecuteSelectionCommand(LetterGroup.AlphaLower);
            }
        }

        /// <summary>
        /// Exports only the rows shown after filtering, with their Number kept from the full list.
        /// Cancelling the dialog does nothing and leaves no message.
        /// </summary>
        private void SaveToExcel()
        {
            MeshModel scene = this.sceneHost.Scene;
            bool flag = scene == null || rowItems.Count == 0;
            if (flag)
            {
                countBlock.Text = Lang.T(Strings.bCt(), Strings.aCD());
            }
            else
            {
                // The default file name comes from the first source's title, so Sources must not
                // be empty. A null title falls back to a fixed name before the timestamp is
                // appended.
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Filter = Lang.T(Strings.aCG(), Strings.aCg()),
                    DefaultExt = Strings.zu(),
                    FileName = DocKey.SafeName(Path.GetFileNameWithoutExtension(scene.Sources[0].Title ?? Strings.FN())) + Strings.Cov() + DateTime.Now.ToString(Strings.aAZ())
                };
                bool? flag2 = saveFileDialog.ShowDialog(this.ownerWindow);
                if (flag2 == true)
                {
                    DataTable dataTable = new DataTable();
                    // Header order must match the value order in the row array below.
                    // DataTable.Rows.Add matches values to columns by position, and more values
                    // than columns throws.
                    string[] array = new string[]
                    {
                        Strings.X(),
                        Lang.T(Strings.aCk(), Strings.aCL()),
                        Lang.T(Strings.aCs(), Strings.aCT()),
                        Lang.T(Strings.aCO(), Strings.aCo()),
                        Strings.aCl(),
                        Lang.T(Strings.aCM(), Strings.aCm()),
                        Lang.T(Strings.aCN(), Strings.aCn()),
                        Lang.T(Strings.aCr(), Strings.aCS()),
                        Strings.aCP(),
                        Lang.T(Strings.aCp(), Strings.aCQ()),
                        Lang.T(Strings.aCq(), Strings.aCR())
                    };
                    foreach (string columnName in array)
                    {
                        dataTable.Columns.Add(columnName);
                    }
                    foreach (BackgroundSettingsPanel.RowItem row in rowItems)
                    {
                        PartBounds first = scene.Bounds[row.Element.StartIndex];
                        PartBounds second = scene.Bounds[row.Element.ItemCount];
                        dataTable.Rows.Add(new object[]
                        {
                            row.Number.ToString(),
                            row.Kind,
                            row.Percent,
                            scene.Sources[first.PartIndex].Title,
                            first.FirstKey.ToString(),
                            first.Name,
                            first.Description,
                            scene.Sources[second.PartIndex].Title,
                            second.FirstKey.ToString(),
                            second.Name,
                            second.Description
                        });
                    }
                    // Only the export itself is guarded. The exception message is appended to the
                    // failure text rather than rethrown.
                    try
                    {
                        ExcelHelper.ExportSheets(new List<KeyValuePair<string, DataTable>>
                        {
                            new KeyValuePair<string, DataTable>(Lang.T(Strings.CoW(), Strings.Cow()), dataTable)
                        }, saveFileDialog.FileName);
                        countBlock.Text = Lang.T(Strings.CoX() + saveFileDialog.FileName, Strings.Cox() + saveFileDialog.FileName);
                    }
                    catch (Exception ex)
                    {
                        countBlock.Text = Lang.T(Strings.EY(), Strings.Ey()) + ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Derived from cacheFilePath: same directory, with one token in the file name replaced. If
        /// the name lacks that token, Replace returns it unchanged and the result equals
        /// cacheFilePath. Null while no cache path is set.
        /// </summary>
        private string ChecksFile
        {
            get
            {
                bool flag = this.cacheFilePath != null;
                string result;
                if (flag)
                {
                    result = Path.Combine(Path.GetDirectoryName(this.cacheFilePath), Path.GetFileName(this.cacheFilePath).Replace(Strings.Clk(), Strings.CoY()));
                }
                else
                {
                    result = null;
                }
                return result;
            }
        }

        /// <summary>
        /// Prefers Code, then Title, then a fallback. The result is lowercased invariantly so the
        /// lookup keys built from it do not depend on case or the current culture.
        /// </summary>
        private static string GetNodeLabel(PartInfo f)
        {
            return (f.Code ?? f.Title ?? Strings.p()).ToLowerInvariant();
        }

        /// <summary>
        /// File format: a line starting with the marker opens a named group, and the following
        /// non-empty lines belong to it. Lines before the first header are dropped. A missing file
        /// gives an empty list, and a read error returns whatever was parsed so far.
        /// </summary>
        private List<KeyValuePair<string, List<string>>> LoadChecks()
        {
            List<KeyValuePair<string, List<string>>> list = new List<KeyValuePair<string, List<string>>>();
            try
            {
                bool flag = this.ChecksFile == null || !File.Exists(this.ChecksFile);
                if (flag)
                {
                    return list;
                }
                List<string> value = null;
                foreach (string text in File.ReadAllLines(this.ChecksFile))
                {
                    bool flag2 = text.StartsWith(Strings.X());
                    if (flag2)
                    {
                        value = new List<string>();
                        // Substring(1) drops exactly one character, so the header marker is taken
                        // to be one character long.
                        list.Add(new KeyValuePair<string, List<string>>(text.Substring(1), value));
                    }
                    else
                    {
                        bool flag3 = value != null && text.Length > 0;
                        if (flag3)
                        {
                            value.Add(text);
                        }
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// Writes the groups back in list order as marker plus key, followed by the group's lines,
        /// which is the layout LoadChecks reads. Any failure is swallowed and the file may be left
        /// as it was.
        /// </summary>
        private void ApplyFilterChanges(List<KeyValuePair<string, List<string>>> all)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(this.ChecksFile));
                List<string> list = new List<string>();
                foreach (KeyValuePair<string, List<string>> keyValuePair in all)
                {
                    list.Add(Strings.X() + keyValuePair.Key);
                    list.AddRange(keyValuePair.Value);
                }
                File.WriteAllLines(this.ChecksFile, list.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves every check, not just the filtered rows, under the name typed in filterTextBox. An
        /// empty scene, no checks or a blank name only set a message.
        /// </summary>
        private void SaveCurrentChecks()
        {
            BackgroundSettingsPanel.ResultFormatter formatter = new BackgroundSettingsPanel.ResultFormatter();
            formatter.Scene = this.sceneHost.Scene;
            bool flag = formatter.Scene == null || checks.Count == 0;
            if (flag)
            {
                countBlock.Text = Lang.T(Strings.Coy(), Strings.CoZ());
            }
            else
            {
                // The token used to join the key parts is replaced inside the name, so splitting
                // the key cannot cut the name apart.
                formatter.GroupName = (filterTextBox.Text ?? Strings.p()).Trim().Replace(Strings.U(), Strings.gI());
                bool flag2 = formatter.GroupName.Length == 0;
                if (flag2)
                {
                    countBlock.Text = Lang.T(Strings.Bpp(), Strings.BpQ());
                }
                else
                {
                    // Invariant culture makes tolerances round-trip through double.Parse with
                    // InvariantCulture when a group is loaded back.
                    formatter.Culture = CultureInfo.InvariantCulture;
                    List<string> value = (from check in checks
                        select formatter.FormatMatch(check)).ToList<string>();
                    List<KeyValuePair<string, List<string>>> list = this.LoadChecks();
                    // Key layout: name, timestamp, then check count, joined by the same separator.
                    string key = formatter.GroupName + Strings.U() + DateTime.Now.ToString(Strings.Xn()) + Strings.U() + checks.Count.ToString();
                    list.RemoveAll(new Predicate<KeyValuePair<string, List<string>>>(formatter.MatchesGroup));
                    // The new group goes first, so the saved list shows the most recent entry at
                    // the top.
                    list.Insert(0, new KeyValuePair<string, List<string>>(key, value));
                    this.ApplyFilterChanges(list);
                    filterTextBox.Text = Strings.p();
                    this.RefreshSavedList();
                    countBlock.Text = Lang.T(Strings.CoX() + formatter.GroupName, Strings.Cox() + formatter.GroupName);
                }
            }
        }

        /// <summary>
        /// Rebuilds the saved-group list from the file on every call. Each item's Tag holds only
        /// the name part of the key, which delete and load then use.
        /// </summary>
        private void RefreshSavedList()
        {
            bool flag = this.categoryList == null;
            if (!flag)
            {
                this.categoryList.Items.Clear();
                foreach (KeyValuePair<string, List<string>> keyValuePair in this.LoadChecks())
                {
                    // Keys that split into fewer than three tab-separated parts show only the
                    // name, with no detail text.
                    string[] array = keyValuePair.Key.Split('\t', StringSplitOptions.None);
                    Grid grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1.0, GridUnitType.Star)
                    });
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = GridLength.Auto
                    });
                    grid.Children.Add(new TextBlock
                    {
                        Text = array[0],
                        Foreground = ToBrush(textColor),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                    TextBlock textBlock = new TextBlock
                    {
                        Text = ((array.Length > 2) ? (array[1] + Strings.gt() + array[2] + Lang.T(Strings.QW(), Strings.p())) : Strings.p()),
                        Foreground = ToBrush(detailForeground),
                        FontSize = 11.5,
                        Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
                    };
                    Grid.SetColumn(textBlock, 1);
                    grid.Children.Add(textBlock);
                    this.categoryList.Items.Add(new ListBoxItem
                    {
                        Content = grid,
                        Tag = array[0],
                        Padding = new Thickness(4.0, 3.0, 4.0, 3.0),
                        HorizontalContentAlignment = HorizontalAlignment.Stretch
                    });
                }
            }
        }

        /// <summary>
        /// Deletes the groups matching the selected items' Tags and rewrites the file. With nothing
        /// selected, only a message is shown.
        /// </summary>
        private void DeleteSelectedChecks()
        {
            BackgroundSettingsPanel.TagFilter filter = new BackgroundSettingsPanel.TagFilter();
            filter.Tags = (from item in this.categoryList.SelectedItems.OfType<ListBoxItem>()
                select item.Tag as string into tag
                where tag != null
                select tag).ToList<string>();
            bool flag = filter.Tags.Count == 0;
            if (flag)
            {
                countBlock.Text = Lang.T(Strings.Coz(), Strings.CPA());
            }
            else
            {
                List<KeyValuePair<string, List<string>>> list = this.LoadChecks();
                list.RemoveAll(new Predicate<KeyValuePair<string, List<string>>>(filter.MatchesAnyTag));
                this.ApplyFilterChanges(list);
                this.RefreshSavedList();
                countBlock.Text = Lang.T(Strings.CPa() + string.Join(Strings.Bz(), filter.Tags), Strings.CPB() + string.Join(Strings.Bz(), filter.Tags));
            }
        }

        private void LoadSavedCheck(string name)
        {
            BackgroundSettingsPanel.GroupTagFilter filter = new BackgroundSettingsPanel.GroupTagFilter();
            filter.Tag = name;
            // When nothing matches, FirstOrDefault returns a default pair whose Value is null, so
            // the call ends silently.
            KeyValuePair<string, List<string>> keyValuePair = this.LoadChecks().FirstOrDefault(new Func<KeyValuePair<string, List<string>>, bool>(filter.MatchesTag));
            bool flag = keyValuePair.Value != null;
            if (flag)
            {
                this.ApplySavedLines(keyValuePair.Value, filter.Tag);
            }
        }

        /// <summary>
        /// Rebuilds checks from saved lines by matching each element on its lowercased label and
        /// FirstKey. When several bounds share a key, the first index wins.
        /// </summary>
        private void ApplySavedLines(List<string> lines, string name)
        {
            MeshModel scene = this.sceneHost.Scene;
            bool flag = scene == null;
            if (!flag)
            {
                CultureInfo invariantCulture = CultureInfo.InvariantCulture;
                Dictionary<string, int> dictionary = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < scene.Bounds.Count; i++)
                {
                    PartBounds bounds = scene.Bounds[i];
                    string text = BackgroundSettingsPanel.GetNodeLabel(scene.Sources[bounds.PartIndex]) + Strings.gS() + bounds.FirstKey;
                    bool flag2 = !dictionary.ContainsKey(text);
                    if (flag2)
                    {
                        dictionary[text] = i;
                    }
                }
                List<CheckPair> list = new List<CheckPair>();
                int num = 0;
                foreach (string text2 in lines)
                {
                    // Field layout: 0 kind, 1 tolerance, 2–3 first element's label and key, 4–5
                    // second's. Lines with fewer than six fields are skipped without being
                    // counted. The parses below throw on malformed numbers.
                    string[] array = text2.Split('\t', StringSplitOptions.None);
                    bool flag3 = array.Length < 6;
                    if (!flag3)
                    {
                        int value;
                        int value2 = 0;
                        bool flag4 = !dictionary.TryGetValue(array[2] + Strings.gS() + array[3], out value) || !dictionary.TryGetValue(array[4] + Strings.gS() + array[5], out value2);
                        if (flag4)
                        {
                            // Counts lines whose elements are not in the current scene, so the
                            // message can report how many were dropped.
                            num++;
                        }
                        else
                        {
                            list.Add(new CheckPair
                            {
                                StartIndex = value,
                                ItemCount = value2,
                                Kind = (GroupKind)int.Parse(array[0]),
                                Tolerance = double.Parse(array[1], invariantCulture)
                            });
                        }
                    }
                }
                this.ApplyFilterChanges(list);
                TextBlock textBlock = this.countBlock;
                string text3 = Lang.T(Strings.CPb() + name, Strings.CPC() + name);
                // The dropped-count suffix is added only when at least one line was dropped.
                string text4 = (num > 0) ? Lang.T($"{Strings.CPc()}{num}{Strings.CPD()}", $"{Strings.om()}{num}{Strings.CPd()}") : Strings.p();
                textBlock.Text = text3 + text4;
            }
        }

        /// <summary>
        /// Three rows: the input card (auto height), the view list (fills the remaining space) and
        /// the button bar (auto height).
        /// </summary>
        private UIElement BuildSidePanel()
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
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            StackPanel stackPanel = new StackPanel();
            stackPanel.Children.Add(this.CreateHeading(Lang.T(Strings.CPE(), Strings.CPe())));
            Grid grid2 = new Grid();
            grid2.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            grid2.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            this.commentBox = this.CreateTextBox(Strings.p(), double.NaN);
            this.commentBox.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
            grid2.Children.Add(this.commentBox);
            Border border = this.CreateButton(Lang.T(Strings.CPF(), Strings.CoN()), new Action(this.SavePageFromInput), true, null);
            border.Margin = default(Thickness);
            Grid.SetColumn(border, 1);
            grid2.Children.Add(border);
            stackPanel.Children.Add(grid2);
            stackPanel.Children.Add(new Border
            {
                Height = 6.0
            });
            stackPanel.Children.Add(this.CreateCaption(Lang.T(Strings.CPf(), Strings.CPG())));
            grid.Children.Add(this.CreateCard(stackPanel));
            // Extended selection lets RemoveCheckedPages fall back to the list's selected items
            // when no box is ticked.
            pageList = new ListBox
            {
                Background = ToBrush(cardBackground),
                BorderBrush = ToBrush(borderColor),
                BorderThickness = new Thickness(1.0),
                Foreground = ToBrush(textColor),
                FontSize = 12.5,
                SelectionMode = SelectionMode.Extended
            };
            pageList.SelectionChanged += this.OnSceneSelected;
            Grid.SetRow(pageList, 1);
            grid.Children.Add(pageList);
            StackPanel stackPanel2 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            stackPanel2.Children.Add(this.CreateButton(Lang.T(Strings.BM(), Strings.Bm()), new Action(this.CheckAllBoxes), false, null));
            stackPanel2.Children.Add(this.CreateButton(Lang.T(Strings.Bn(), Strings.BO()), new Action(this.UncheckAllBoxes), false, null));
            stackPanel2.Children.Add(this.CreateButton(Lang.T(Strings.Zx(), Strings.Cjl()), new Action(this.RemoveCheckedPages), false, Lang.T(Strings.CPg(), Strings.CPH())));
            Grid.SetRow(stackPanel2, 2);
            grid.Children.Add(stackPanel2);
            return grid;
        }

        /// <summary>
        /// Stores the current camera under the typed name. A blank name becomes a default label
        /// plus the next number; for example, with 4 entries the suffix is 5.
        /// </summary>
        private void SavePageFromInput()
        {
            BackgroundSettingsPanel.KeyMatcher matcher = new BackgroundSettingsPanel.KeyMatcher();
            bool flag = this.sceneHost.Scene == null;
            if (!flag)
            {
                matcher.Key = (commentBox.Text ?? Strings.p()).Trim();
                bool flag2 = matcher.Key.Length == 0;
                if (flag2)
                {
                    matcher.Key = Lang.T(Strings.CPh(), Strings.CPI()) + (cacheEntries.Count + 1).ToString();
                }
                matcher.Key = matcher.Key.Replace(Strings.gS(), Strings.aGN());
                // The camera is shifted by the scene origin before it is stored. UnoffsetRect
                // reverses the shift.
                CameraState value = this.OffsetRect(sceneHost.SaveCamera());
                int num = this.cacheEntries.FindIndex(new Predicate<KeyValuePair<string, CameraState>>(matcher.MatchesKey));
                bool flag3 = num >= 0;
                if (flag3)
                {
                    // A matching key replaces the entry in place, keeping its position in the
                    // list.
                    cacheEntries[num] = new KeyValuePair<string, CameraState>(matcher.Key, value);
                }
                else
                {
                    cacheEntries.Add(new KeyValuePair<string, CameraState>(matcher.Key, value));
                }
                commentBox.Text = Strings.p();
                this.SaveCache();
                this.RefreshPageList();
            }
        }

        /// <summary>
        /// Ticked boxes take precedence. List selection is used only when no box is ticked.
        /// </summary>
        private void RemoveCheckedPages()
        {
            HashSet<int> hashSet = new HashSet<int>();
            for (int i = 0; i < checkBoxes.Count; i++)
            {
                bool? @checked = checkBoxes[i].IsChecked;
                if (@checked.GetValueOrDefault())
                {
                    hashSet.Add(i);
                }
            }
            bool flag = hashSet.Count == 0;
            if (flag)
            {
                foreach (object obj in pageList.SelectedItems)
                {
                    hashSet.Add(pageList.Items.IndexOf(obj));
                }
            }
            bool flag2 = hashSet.Count == 0;
            if (!flag2)
            {
                // Goes backwards so each RemoveAt leaves the indexes still to be checked
                // unchanged. These indexes match cacheEntries because RefreshPageList builds boxes
                // and items in that order.
                for (int j = cacheEntries.Count - 1; j >= 0; j--)
                {
                    bool flag3 = hashSet.Contains(j);
                    if (flag3)
                    {
                        cacheEntries.RemoveAt(j);
                    }
                }
                this.SaveCache();
                this.RefreshPageList();
            }
        }

        /// <summary>
        /// Rebuilds the items and checkBoxes together so index i refers to the same entry in both.
        /// selectedIndex is reset because old indexes no longer apply.
        /// </summary>
        private void RefreshPageList()
        {
            this.pageList.Items.Clear();
            this.checkBoxes.Clear();
            this.selectedIndex = -1;
            for (int i = 0; i < cacheEntries.Count; i++)
            {
                BackgroundSettingsPanel.ItemCheckHandler handler = new BackgroundSettingsPanel.ItemCheckHandler();
                handler.View = this;
                KeyValuePair<string, CameraState> keyValuePair = cacheEntries[i];
                handler.Index = i;
                StackPanel stackPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                CheckBox checkBox = new CheckBox();
                checkBox.VerticalAlignment = VerticalAlignment.Center;
                checkBox.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                handler.Box = checkBox;
                handler.Box.Click += handler.OnCheckClick;
                stackPanel.Children.Add(handler.Box);
                stackPanel.Children.Add(new TextBlock
                {
                    Text = ((keyValuePair.Value.IsDirty ? Strings.CPJ() : Strings.CPi()) + keyValuePair.Key),
                    VerticalAlignment = VerticalAlignment.Center
                });
                this.checkBoxes.Add(handler.Box);
                this.pageList.Items.Add(new ListBoxItem
                {
                    Content = stackPanel,
                    Padding = new Thickness(6.0, 4.0, 6.0, 4.0)
                });
            }
        }

        /// <summary>
        /// Adds one scene origin component to each field, leaving Bottom and Near as they are.
        /// Example: OriginX 100 turns Left 5 into 105. Scene is read without a null check, so
        /// callers must ensure a scene exists.
        /// </summary>
        private CameraState OffsetRect(CameraState c)
        {
            MeshModel scene = this.sceneHost.Scene;
            CameraState m = new CameraState();
            m.Left = c.Left + scene.OriginX;
            m.Right = c.Right + scene.OriginY;
            m.Top = c.Top + scene.OriginZ;
            m.Bottom = c.Bottom;
            m.Near = c.Near;
            m.Far = c.Far + scene.OriginX;
            m.Scale = c.Scale + scene.OriginY;
            m.Offset = c.Offset + scene.OriginZ;
            m.IsDirty = c.IsDirty;
            CameraState m2 = m;
            for (int i = 0; i < 3; i++)
            {
                double num;
                switch (i)
                {
                    case 0:
                        num = scene.OriginX;
                        break;
                    case 1:
                        num = scene.OriginY;
                        break;
                    default:
                        num = scene.OriginZ;
                        break;
                }
                double num2 = num;
                // The sum is taken in double and then narrowed to float, so large origins lose
                // precision in Position and Direction.
                m2.Position[i] = (float)((double)c.Position[i] + num2);
                m2.Direction[i] = (float)((double)c.Direction[i] + num2);
            }
            return m2;
        }

        /// <summary>
        /// Subtracts exactly what OffsetRect adds, field by field. Applying OffsetRect and then
        /// this function gives back the input, apart from float rounding in Position and Direction.
        /// </summary>
        private CameraState UnoffsetRect(CameraState p)
        {
            MeshModel scene = this.sceneHost.Scene;
            CameraState m = new CameraState();
            m.Left = p.Left - scene.OriginX;
            m.Right = p.Right - scene.OriginY;
            m.Top = p.Top - scene.OriginZ;
            m.Bottom = p.Bottom;
            m.Near = p.Near;
            m.Far = p.Far - scene.OriginX;
            m.Scale = p.Scale - scene.OriginY;
            m.Offset = p.Offset - scene.OriginZ;
            m.IsDirty = p.IsDirty;
            CameraState m2 = m;
            for (int i = 0; i < 3; i++)
            {
                double num;
                switch (i)
                {
                    case 0:
                        num = scene.OriginX;
                        break;
                    case 1:
                        num = scene.OriginY;
                        break;
                    default:
                        num = scene.OriginZ;
                        break;
                }
                double num2 = num;
                m2.Position[i] = (float)((double)p.Position[i] - num2);
                m2.Direction[i] = (float)((double)p.Direction[i] - num2);
            }
            return m2;
        }

        /// <summary>
        /// Clears the entries first, then reads one '|'-separated line per view. Lines with fewer
        /// than 16 fields are skipped. A parse error stops the loop and keeps the entries read
        /// before it.
        /// </summary>
        private void LoadPages()
        {
            this.cacheEntries.Clear();
            try
            {
                bool flag = this.cacheFilePath == null || !File.Exists(this.cacheFilePath);
                if (!flag)
                {
                    foreach (string text in File.ReadAllLines(this.cacheFilePath))
                    {
                        BackgroundSettingsPanel.ValueParser parser = new BackgroundSettingsPanel.ValueParser();
                        parser.Values = text.Split('|', StringSplitOptions.None);
                        bool flag2 = parser.Values.Length < 16;
                        if (!flag2)
                        {
                            // The culture is set before ParseAt is bound and called, so every
                            // number on the line is read with it.
                            parser.Culture = CultureInfo.InvariantCulture;
                            Func<int, double> func = new Func<int, double>(parser.ParseAt);
                            CameraState m = new CameraState();
                            // Field layout: 0 name, 1–8 the scalar fields, 9 the dirty flag, 10–12
                            // Position, 13–15 Direction.
                            m.Left = func(1);
                            m.Right = func(2);
                            m.Top = func(3);
                            m.Bottom = func(4);
                            m.Near = func(5);
                            m.Far = func(6);
                            m.Scale = func(7);
                            m.Offset = func(8);
                            m.IsDirty = (parser.Values[9] == Strings.W());
                            CameraState m2 = m;
                            for (int i = 0; i < 3; i++)
                            {
                                m2.Position[i] = (float)func(10 + i);
                                m2.Direction[i] = (float)func(13 + i);
                            }
                            this.cacheEntries.Add(new KeyValuePair<string, CameraState>(parser.Values[0], m2));
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
