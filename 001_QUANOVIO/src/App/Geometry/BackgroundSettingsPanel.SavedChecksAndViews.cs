/*
 * Lists geometry checks between pairs of scene parts, exports them to Excel, keeps named groups of
 * checks in a text file next to the view cache, and keeps named camera views in that cache.
 * RebuildRows turns the checks list into grid rows, using the two checkboxes to pick which pairs
 * appear; selection, export and saving then work from those rows or from the full checks list.
 * Saved check groups are loaded, rewritten and deleted as whole files through LoadChecks and
 * SaveChecks, and the saved-groups list is rebuilt after each change. Camera views live in
 * cacheEntries; they are shifted by the scene origin when saved and redrawn by RefreshPageList.
 */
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
        /// Rebuilds rowItems from checks and refreshes the grid and the summary text; when there is
        /// no scene, rowItems ends up empty but the summary is still written.
        /// </summary>
        private void RebuildRows()
        {
            MeshModel scene = this.sceneHost?.Scene;
            rowItems = new List<RowItem>();
            if (scene != null)
            {
                // The number counts every check, including hidden ones, so a row keeps its
                // position in checks: with three checks and the second one filtered out, the rows
                // are numbered 1 and 3.
                int number = 0;
                foreach (CheckPair item in checks)
                {
                    number++;
                    // A check is hidden only when the checkbox for its type is present and
                    // unchecked: exact checks follow exactCheckBox, all others follow groupCheck.
                    // A null checkbox, or an IsChecked of true or null, keeps the row.
                    if (!(!item.IsExact ? (groupCheck != null && groupCheck.IsChecked == false) : (exactCheckBox != null && exactCheckBox.IsChecked == false)))
                    {
                        // FirstIndex and SecondIndex are both used as indexes into scene.Bounds, so
                        // each must be below Bounds.Count or the indexer throws.
                        PartBounds first = scene.Bounds[item.FirstIndex];
                        PartBounds second = scene.Bounds[item.SecondIndex];
                        // Each side's category text gets one of two prefixes, depending on whether
                        // that part's source is hidden or selected.
                        rowItems.Add(new RowItem
                        {
                            Number = number,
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
            // The grid and the text block may not exist yet, so both are null-checked; rowItems is
            // still rebuilt so that later export and selection have current data.
            if (resultsGrid != null)
            {
                resultsGrid.ItemsSource = rowItems;
            }
            if (descriptionText != null)
            {
                // The summary gives the total, the exact count, the rest (total minus exact) and
                // the number of rows shown. For example, 5 checks with 2 exact reports 2 exact, 3
                // others and, with nothing filtered, 5 rows.
                int exactCount = checks.Count((CheckPair check) => check.IsExact);
                descriptionText.Text = ((checks.Count == 0) ? Lang.T(Strings.Cot(), Strings.CoU()) : Lang.T(Strings.am() + checks.Count.ToString(Strings.zJ()) + Strings.Coq() + exactCount.ToString(Strings.zJ()) + Strings.CoR() + (checks.Count - exactCount).ToString(Strings.zJ()) + Strings.Cor() + rowItems.Count.ToString(Strings.zJ()) + Strings.QW(), checks.Count.ToString(Strings.zJ()) + Strings.CoS() + exactCount.ToString(Strings.zJ()) + Strings.Cos() + (checks.Count - exactCount).ToString(Strings.zJ()) + Strings.CoT() + rowItems.Count.ToString(Strings.zJ())));
            }
        }

        /// <summary>
        /// Selects in the scene every part used by a visible row, so checks hidden by the filter
        /// checkboxes are left out.
        /// </summary>
        private void SelectCheckedInScene()
        {
            List<CheckPair> shown = (from row in rowItems select row.Element).ToList();
            if (shown.Count == 0)
            {
                countBlock.Text = Lang.T(Strings.Cou(), Strings.CoV());
            }
            else
            {
                // Both part indexes of each pair are flattened into one sequence, and Distinct
                // keeps a part shared by several pairs from being passed more than once.
                this.sceneHost.SetSelection(shown.SelectMany((CheckPair check) => new int[]
                {
                    check.FirstIndex,
                    check.SecondIndex
                }).Distinct(), false);
                this.sceneHost.ExecuteSelectionCommand(LetterGroup.AlphaLower);
            }
        }

        /// <summary>
        /// Exports only the rows currently shown, so the filter checkboxes also limit what gets
        /// written.
        /// </summary>
        private void SaveToExcel()
        {
            MeshModel scene = this.sceneHost.Scene;
            if (scene == null || rowItems.Count == 0)
            {
                countBlock.Text = Lang.T(Strings.bCt(), Strings.aCD());
            }
            else
            {
                // The suggested file name comes from the first source's title, without its
                // extension and passed through DocKey.SafeName, followed by a suffix and the
                // current time; this reads Sources[0], so the scene needs at least one source.
                SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Filter = Lang.T(Strings.aCG(), Strings.aCg()),
                    DefaultExt = Strings.zu(),
                    FileName = DocKey.SafeName(Path.GetFileNameWithoutExtension(scene.Sources[0].Title ?? Strings.FN())) + Strings.Cov() + DateTime.Now.ToString(Strings.aAZ())
                };
                if (saveFileDialog.ShowDialog(this.ownerWindow) == true)
                {
                    DataTable dataTable = new DataTable();
                    // There are eleven headers, and each exported row below supplies eleven values
                    // in the same order: the number, type and tolerance, then source title, key,
                    // name and description for the first part and again for the second.
                    string[] headers = new string[]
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
                    foreach (string columnName in headers)
                    {
                        dataTable.Columns.Add(columnName);
                    }
                    foreach (RowItem row in rowItems)
                    {
                        // The parts are looked up again from the check's indexes because the row
                        // only holds display text, while the export needs each part's source
                        // title.
                        PartBounds first = scene.Bounds[row.Element.FirstIndex];
                        PartBounds second = scene.Bounds[row.Element.SecondIndex];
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
                    // If the export fails, the message shows the exception text and the dialog is
                    // not reopened.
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
        /// Path of the saved-checks file. It is built from cacheFilePath by replacing text only in
        /// the file name part, so the directory stays the same; it is null when there is no cache
        /// path.
        /// </summary>
        private string ChecksFile
        {
            get
            {
                if (this.cacheFilePath != null)
                {
                    return Path.Combine(Path.GetDirectoryName(this.cacheFilePath), Path.GetFileName(this.cacheFilePath).Replace(Strings.Clk(), Strings.CoY()));
                }
                return null;
            }
        }

        /// <summary>
        /// The label is the code, else the title, else a fallback, always lower-cased with the
        /// invariant culture; ApplySavedLines builds its lookup keys from it.
        /// </summary>
        private static string GetNodeLabel(PartInfo f)
        {
            return (f.Code ?? f.Title ?? Strings.p()).ToLowerInvariant();
        }

        /// <summary>
        /// Reads the saved-checks file into groups in file order. A header line starts a new group
        /// and everything after its first character becomes the key, while the lines that follow
        /// become that group's entries.
        /// </summary>
        private List<KeyValuePair<string, List<string>>> LoadChecks()
        {
            List<KeyValuePair<string, List<string>>> groups = new List<KeyValuePair<string, List<string>>>();
            try
            {
                // A missing file or path gives an empty list instead of an error.
                if (this.ChecksFile == null || !File.Exists(this.ChecksFile))
                {
                    return groups;
                }
                List<string> groupLines = null;
                foreach (string line in File.ReadAllLines(this.ChecksFile))
                {
                    if (line.StartsWith(Strings.X()))
                    {
                        groupLines = new List<string>();
                        groups.Add(new KeyValuePair<string, List<string>>(line.Substring(1), groupLines));
                    }
                    else
                    {
                        // Lines that come before the first header, and empty lines, are skipped.
                        if (groupLines != null && line.Length > 0)
                        {
                            groupLines.Add(line);
                        }
                    }
                }
            }
            catch
            {
            }
            // Any read error is swallowed, and the groups parsed up to that point are returned.
            return groups;
        }

        /// <summary>
        /// Replaces the whole saved-checks file with the given groups, writing a header line and
        /// then its lines for each group, which is the layout LoadChecks reads back. Errors are
        /// swallowed; a null ChecksFile makes the directory step throw, so nothing is written.
        /// </summary>
        private void SaveChecks(List<KeyValuePair<string, List<string>>> all)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(this.ChecksFile));
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, List<string>> group in all)
                {
                    lines.Add(Strings.X() + group.Key);
                    lines.AddRange(group.Value);
                }
                File.WriteAllLines(this.ChecksFile, lines.ToArray());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the full checks list, not just the visible rows, as a new group named from the
        /// filter box, replacing any stored group that formatter.MatchesGroup accepts.
        /// </summary>
        private void SaveCurrentChecks()
        {
            ResultFormatter formatter = new ResultFormatter();
            formatter.Scene = this.sceneHost.Scene;
            if (formatter.Scene == null || checks.Count == 0)
            {
                countBlock.Text = Lang.T(Strings.Coy(), Strings.CoZ());
            }
            else
            {
                // The same Strings.U() value also joins the parts of the group key below, so it is
                // replaced inside the name to keep the name as a single part.
                formatter.GroupName = (filterTextBox.Text ?? Strings.p()).Trim().Replace(Strings.U(), Strings.gI());
                if (formatter.GroupName.Length == 0)
                {
                    countBlock.Text = Lang.T(Strings.Bpp(), Strings.BpQ());
                }
                else
                {
                    // The formatter uses the invariant culture so that ApplySavedLines, which
                    // parses the tolerance with the invariant culture, can read the values back.
                    formatter.Culture = CultureInfo.InvariantCulture;
                    List<string> lines = (from check in checks
                        select formatter.FormatMatch(check)).ToList();
                    List<KeyValuePair<string, List<string>>> groups = this.LoadChecks();
                    // The key joins the name, the current time and the number of checks;
                    // RefreshSavedList splits stored keys to show the name and a detail column.
                    string key = formatter.GroupName + Strings.U() + DateTime.Now.ToString(Strings.Xn()) + Strings.U() + checks.Count.ToString();
                    groups.RemoveAll(formatter.MatchesGroup);
                    // Inserting at index 0 keeps the newest group first in the file and in the
                    // list.
                    groups.Insert(0, new KeyValuePair<string, List<string>>(key, lines));
                    this.SaveChecks(groups);
                    filterTextBox.Text = Strings.p();
                    this.RefreshSavedList();
                    countBlock.Text = Lang.T(Strings.CoX() + formatter.GroupName, Strings.Cox() + formatter.GroupName);
                }
            }
        }

        /// <summary>
        /// Rebuilds the saved-groups list from the file on every call, one row per group, with the
        /// group name on the left and details on the right.
        /// </summary>
        private void RefreshSavedList()
        {
            if (this.categoryList != null)
            {
                this.categoryList.Items.Clear();
                foreach (KeyValuePair<string, List<string>> group in this.LoadChecks())
                {
                    // The key is split on tabs, and parts[0] is both the visible name and the
                    // item's Tag, which deletion and loading match on.
                    string[] parts = group.Key.Split('\t', StringSplitOptions.None);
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
                        Text = parts[0],
                        Foreground = ToBrush(textColor),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                    TextBlock textBlock = new TextBlock
                    {
                        Text = ((parts.Length > 2) ? (parts[1] + Strings.gt() + parts[2] + Lang.T(Strings.QW(), Strings.p())) : Strings.p()),
                        Foreground = ToBrush(detailForeground),
                        FontSize = 11.5,
                        Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
                    };
                    Grid.SetColumn(textBlock, 1);
                    grid.Children.Add(textBlock);
                    this.categoryList.Items.Add(new ListBoxItem
                    {
                        Content = grid,
                        Tag = parts[0],
                        Padding = new Thickness(4.0, 3.0, 4.0, 3.0),
                        HorizontalContentAlignment = HorizontalAlignment.Stretch
                    });
                }
            }
        }

        /// <summary>
        /// Deletes every saved group whose key the filter's MatchesAnyTag accepts for the selected
        /// tags, then rewrites the file and rebuilds the list.
        /// </summary>
        private void DeleteSelectedChecks()
        {
            TagFilter filter = new TagFilter();
            // Only ListBoxItems with a string Tag count, so rows without a tag are ignored.
            filter.Tags = (from item in this.categoryList.SelectedItems.OfType<ListBoxItem>()
                select item.Tag as string into tag
                where tag != null
                select tag).ToList();
            if (filter.Tags.Count == 0)
            {
                countBlock.Text = Lang.T(Strings.Coz(), Strings.CPA());
            }
            else
            {
                List<KeyValuePair<string, List<string>>> groups = this.LoadChecks();
                groups.RemoveAll(filter.MatchesAnyTag);
                this.SaveChecks(groups);
                this.RefreshSavedList();
                countBlock.Text = Lang.T(Strings.CPa() + string.Join(Strings.Bz(), filter.Tags), Strings.CPB() + string.Join(Strings.Bz(), filter.Tags));
            }
        }

        /// <summary>
        /// Finds the first saved group accepted by the filter for this name and applies its lines.
        /// </summary>
        private void LoadSavedCheck(string name)
        {
            GroupTagFilter filter = new GroupTagFilter();
            filter.Tag = name;
            KeyValuePair<string, List<string>> group = this.LoadChecks().FirstOrDefault(filter.MatchesTag);
            // When nothing matches, FirstOrDefault returns a default pair whose Value is null, so
            // nothing is applied.
            if (group.Value != null)
            {
                this.ApplySavedLines(group.Value, filter.Tag);
            }
        }

        /// <summary>
        /// Turns saved lines back into check pairs by matching each side's lower-cased label and
        /// key against the parts of the current scene, then hands the pairs to ApplyFilterChanges.
        /// </summary>
        private void ApplySavedLines(List<string> lines, string name)
        {
            MeshModel scene = this.sceneHost.Scene;
            if (scene != null)
            {
                // The map goes from label plus key to the index in scene.Bounds. Because the
                // comparison is ordinal, saved labels must match the lower-cased form exactly.
                Dictionary<string, int> indexByKey = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < scene.Bounds.Count; i++)
                {
                    PartBounds bounds = scene.Bounds[i];
                    string key = GetNodeLabel(scene.Sources[bounds.PartIndex]) + Strings.gS() + bounds.FirstKey;
                    // When two bounds share a key, the first index is kept.
                    if (!indexByKey.ContainsKey(key))
                    {
                        indexByKey[key] = i;
                    }
                }
                List<CheckPair> pairs = new List<CheckPair>();
                int dropped = 0;
                foreach (string line in lines)
                {
                    // Field layout: 0 is the kind as an integer, 1 the tolerance, 2 and 3 the
                    // first part's label and key, 4 and 5 the second's. Lines with fewer than six
                    // fields are skipped and not counted as dropped.
                    string[] fields = line.Split('\t', StringSplitOptions.None);
                    if (fields.Length >= 6)
                    {
                        int first;
                        int second;
                        // A pair is dropped when either side is not found in the scene. For
                        // example, ten lines with two unmatched sides give eight pairs and a
                        // dropped count of 2.
                        if (!indexByKey.TryGetValue(fields[2] + Strings.gS() + fields[3], out first) || !indexByKey.TryGetValue(fields[4] + Strings.gS() + fields[5], out second))
                        {
                            dropped++;
                        }
                        else
                        {
                            // int.Parse and double.Parse throw on malformed text, and nothing in
                            // this method catches that.
                            pairs.Add(new CheckPair
                            {
                                FirstIndex = first,
                                SecondIndex = second,
                                Kind = (GroupKind)int.Parse(fields[0]),
                                Tolerance = double.Parse(fields[1], CultureInfo.InvariantCulture)
                            });
                        }
                    }
                }
                this.ApplyFilterChanges(pairs);
                string message = Lang.T(Strings.CPb() + name, Strings.CPC() + name);
                // The dropped count is appended only when it is above zero.
                string droppedSuffix = (dropped > 0) ? Lang.T($"{Strings.CPc()}{dropped}{Strings.CPD()}", $"{Strings.om()}{dropped}{Strings.CPd()}") : Strings.p();
                this.countBlock.Text = message + droppedSuffix;
            }
        }

        /// <summary>
        /// Builds the views side panel as a three-row grid: a card at the top with the name input
        /// and save button, a list of saved views that fills the middle, and a row of buttons at
        /// the bottom.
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
            Grid inputRow = new Grid();
            inputRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            inputRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            this.commentBox = this.CreateTextBox(Strings.p(), double.NaN);
            this.commentBox.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
            inputRow.Children.Add(this.commentBox);
            Border saveButton = this.CreateButton(Lang.T(Strings.CPF(), Strings.CoN()), this.SavePageFromInput, true, null);
            saveButton.Margin = default(Thickness);
            Grid.SetColumn(saveButton, 1);
            inputRow.Children.Add(saveButton);
            stackPanel.Children.Add(inputRow);
            stackPanel.Children.Add(new Border
            {
                Height = 6.0
            });
            stackPanel.Children.Add(this.CreateCaption(Lang.T(Strings.CPf(), Strings.CPG())));
            grid.Children.Add(this.CreateCard(stackPanel));
            // The list allows extended selection, which RemoveCheckedPages falls back on when no
            // checkbox is ticked.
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
            StackPanel buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            buttonRow.Children.Add(this.CreateButton(Lang.T(Strings.BM(), Strings.Bm()), this.CheckAllBoxes, false, null));
            buttonRow.Children.Add(this.CreateButton(Lang.T(Strings.Bn(), Strings.BO()), this.UncheckAllBoxes, false, null));
            buttonRow.Children.Add(this.CreateButton(Lang.T(Strings.Zx(), Strings.Cjl()), this.RemoveCheckedPages, false, Lang.T(Strings.CPg(), Strings.CPH())));
            Grid.SetRow(buttonRow, 2);
            grid.Children.Add(buttonRow);
            return grid;
        }

        /// <summary>
        /// Saves the current camera under the name typed in commentBox, or under a numbered
        /// default, replacing an entry that matcher.MatchesKey accepts or appending a new one.
        /// </summary>
        private void SavePageFromInput()
        {
            KeyMatcher matcher = new KeyMatcher();
            if (this.sceneHost.Scene != null)
            {
                matcher.Key = (commentBox.Text ?? Strings.p()).Trim();
                if (matcher.Key.Length == 0)
                {
                    // The default number is one more than the current number of entries; for
                    // example, with 3 entries the new default name ends in 4.
                    matcher.Key = Lang.T(Strings.CPh(), Strings.CPI()) + (cacheEntries.Count + 1).ToString();
                }
                // The Strings.gS() value is also the separator in the lookup keys built by
                // ApplySavedLines, and it is replaced in view names before storing.
                matcher.Key = matcher.Key.Replace(Strings.gS(), Strings.aGN());
                // The camera is shifted by the scene origin before it is stored; UnoffsetRect
                // reverses the shift.
                CameraState camera = this.OffsetRect(sceneHost.SaveCamera());
                int index = this.cacheEntries.FindIndex(matcher.MatchesKey);
                if (index >= 0)
                {
                    cacheEntries[index] = new KeyValuePair<string, CameraState>(matcher.Key, camera);
                }
                else
                {
                    cacheEntries.Add(new KeyValuePair<string, CameraState>(matcher.Key, camera));
                }
                commentBox.Text = Strings.p();
                // cacheEntries is updated before SaveCache and RefreshPageList so that both work
                // on the new list.
                this.SaveCache();
                this.RefreshPageList();
            }
        }

        /// <summary>
        /// Removes the ticked views, or the selected list items when none are ticked. This relies
        /// on checkBoxes, pageList items and cacheEntries sharing one order, which RefreshPageList
        /// sets up.
        /// </summary>
        private void RemoveCheckedPages()
        {
            HashSet<int> toRemove = new HashSet<int>();
            for (int i = 0; i < checkBoxes.Count; i++)
            {
                if (checkBoxes[i].IsChecked == true)
                {
                    toRemove.Add(i);
                }
            }
            if (toRemove.Count == 0)
            {
                foreach (object item in pageList.SelectedItems)
                {
                    toRemove.Add(pageList.Items.IndexOf(item));
                }
            }
            if (toRemove.Count != 0)
            {
                // Removing from the end keeps the indexes still to be checked valid. For example,
                // removing {0, 2} from four entries deletes index 2 and then index 0.
                for (int j = cacheEntries.Count - 1; j >= 0; j--)
                {
                    if (toRemove.Contains(j))
                    {
                        cacheEntries.RemoveAt(j);
                    }
                }
                this.SaveCache();
                this.RefreshPageList();
            }
        }

        /// <summary>
        /// Rebuilds the views list and checkBoxes from cacheEntries in the same order, and clears
        /// the current selection index.
        /// </summary>
        private void RefreshPageList()
        {
            this.pageList.Items.Clear();
            this.checkBoxes.Clear();
            this.selectedIndex = -1;
            for (int i = 0; i < cacheEntries.Count; i++)
            {
                // Each row gets its own handler that holds this panel, the row index and the
                // checkbox, so a click can be traced back to its entry.
                ItemCheckHandler handler = new ItemCheckHandler();
                handler.View = this;
                KeyValuePair<string, CameraState> entry = cacheEntries[i];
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
                    Text = ((entry.Value.IsDirty ? Strings.CPJ() : Strings.CPi()) + entry.Key),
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
        /// Returns a new camera with the scene origin added: a fixed origin component is added to
        /// Left, Right, Top, Far, Scale and Offset, while Bottom, Near and IsDirty are copied as
        /// they are.
        /// </summary>
        private CameraState OffsetRect(CameraState c)
        {
            MeshModel scene = this.sceneHost.Scene;
            CameraState shifted = new CameraState();
            shifted.Left = c.Left + scene.OriginX;
            shifted.Right = c.Right + scene.OriginY;
            shifted.Top = c.Top + scene.OriginZ;
            shifted.Bottom = c.Bottom;
            shifted.Near = c.Near;
            shifted.Far = c.Far + scene.OriginX;
            shifted.Scale = c.Scale + scene.OriginY;
            shifted.Offset = c.Offset + scene.OriginZ;
            shifted.IsDirty = c.IsDirty;
            // Index 0, 1 and 2 of Position and Direction get OriginX, OriginY and OriginZ, and
            // each result is cast to float.
            for (int i = 0; i < 3; i++)
            {
                double origin;
                switch (i)
                {
                    case 0:
                        origin = scene.OriginX;
                        break;
                    case 1:
                        origin = scene.OriginY;
                        break;
                    default:
                        origin = scene.OriginZ;
                        break;
                }
                shifted.Position[i] = (float)(c.Position[i] + origin);
                shifted.Direction[i] = (float)(c.Direction[i] + origin);
            }
            return shifted;
        }

        /// <summary>
        /// Reverses OffsetRect by subtracting the same origin component from each field that
        /// OffsetRect adds to, leaving aside float rounding in Position and Direction.
        /// </summary>
        private CameraState UnoffsetRect(CameraState p)
        {
            MeshModel scene = this.sceneHost.Scene;
            CameraState shifted = new CameraState();
            shifted.Left = p.Left - scene.OriginX;
            shifted.Right = p.Right - scene.OriginY;
            shifted.Top = p.Top - scene.OriginZ;
            shifted.Bottom = p.Bottom;
            shifted.Near = p.Near;
            shifted.Far = p.Far - scene.OriginX;
            shifted.Scale = p.Scale - scene.OriginY;
            shifted.Offset = p.Offset - scene.OriginZ;
            shifted.IsDirty = p.IsDirty;
            for (int i = 0; i < 3; i++)
            {
                double origin;
                switch (i)
                {
                    case 0:
                        origin = scene.OriginX;
                        break;
                    case 1:
                        origin = scene.OriginY;
                        break;
                    default:
                        origin = scene.OriginZ;
                        break;
                }
                shifted.Position[i] = (float)(p.Position[i] - origin);
                shifted.Direction[i] = (float)(p.Direction[i] - origin);
            }
            return shifted;
        }

        /// <summary>
        /// Reloads cacheEntries from the cache file, with one view per line and fields separated by
        /// '|'. Lines with fewer than 16 fields are skipped.
        /// </summary>
        private void LoadPages()
        {
            this.cacheEntries.Clear();
            try
            {
                if (this.cacheFilePath != null && File.Exists(this.cacheFilePath))
                {
                    foreach (string line in File.ReadAllLines(this.cacheFilePath))
                    {
                        ValueParser parser = new ValueParser();
                        parser.Values = line.Split('|', StringSplitOptions.None);
                        // Field layout: 0 is the name, 1 to 8 are the eight numeric camera fields,
                        // 9 is the dirty flag, 10 to 12 are the position and 13 to 15 the
                        // direction.
                        if (parser.Values.Length >= 16)
                        {
                            // The culture is set on the parser before any field is read through
                            // parser.ParseAt.
                            parser.Culture = CultureInfo.InvariantCulture;
                            Func<int, double> field = parser.ParseAt;
                            CameraState camera = new CameraState();
                            camera.Left = field(1);
                            camera.Right = field(2);
                            camera.Top = field(3);
                            camera.Bottom = field(4);
                            camera.Near = field(5);
                            camera.Far = field(6);
                            camera.Scale = field(7);
                            camera.Offset = field(8);
                            // The flag is true only when field 9 equals Strings.W() exactly.
                            camera.IsDirty = (parser.Values[9] == Strings.W());
                            for (int i = 0; i < 3; i++)
                            {
                                camera.Position[i] = (float)field(10 + i);
                                camera.Direction[i] = (float)field(13 + i);
                            }
                            // Any error is swallowed, and the entries read before it stay in
                            // cacheEntries.
                            this.cacheEntries.Add(new KeyValuePair<string, CameraState>(parser.Values[0], camera));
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
