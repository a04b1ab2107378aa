/*
 * This window links the blocks of a linked CAD drawing to the project's family types, one row per
 * block name. From those rows it saves a placement mapping, places or revises elements through
 * review dialogs, or revises through a connected server. Work on the Revit document is posted to
 * the RevitQueue, and results come back to the controls through Dispatcher.Invoke. Picking a CAD
 * sets _curState and then runs LoadProjectData, SelectOwnerLevel and ScanBlocks in that order to
 * build the rows. Static fields keep the link, rows and level after the window closes, and a later
 * window restores them only for the same document key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using App.Geometry;
using CheckBoxSelection;
using QUANOVIO.Column;
using QUANOVIO.Shared;
using Color = System.Windows.Media.Color;
using Element = Autodesk.Revit.DB.Element;
using Path = System.IO.Path;
using Strings = global::Resources.Strings;
using Transform = Autodesk.Revit.DB.Transform;
using View = Autodesk.Revit.DB.View;

namespace QUANOVIO.BlockLink;

public partial class BlockLinkWindow : Window
{
    /// <summary>
    /// Every handler that reads or changes the document posts its work here, and receives a
    /// UIApplication when the work runs.
    /// </summary>
    private readonly RevitQueue _queue;
    /// <summary>
    /// Stays null until a CAD is picked or saved state is restored. Auto match, save, place and
    /// revise all stop with a notice while it is null.
    /// </summary>
    private LinkedFileInfo? _curState;
    /// <summary>
    /// Set by each LoadProjectData call and copied into _savedDocKey on close, so saved state is
    /// tied to the document it came from.
    /// </summary>
    private string? _curDocKey;

    // persisted UI state
    private static string? _savedDocKey;
    /// <summary>
    /// Static, so these outlive the window. They are written only when a window that had a linked
    /// CAD closes.
    /// </summary>
    private static LinkedFileInfo? _savedState;
    private static List<BlockMapRow>? _savedRows;
    private static ElementId? _savedLevelId;

    /// <summary>
    /// Holds model-category family types in natural display order. Every row's Choices points at
    /// this same list, and rows are rebound to it after each reload.
    /// </summary>
    private List<SymbolChoice> _blockChoices = new List<SymbolChoice>();
    private List<BlockMapRow> _rows = new List<BlockMapRow>();

    /// <summary>
    /// The connection handler subscribed here is removed in OnWindowClosing. Project data loads
    /// later, when the queue runs LoadProjectData.
    /// </summary>
    internal BlockLinkWindow(RevitQueue queue)
    {
        InitializeComponent();
        _queue = queue;
        ThemeManager.Initialize();
        ApplyTheme(ThemeManager.ForWindow(this));
        RevitServer.OnConnectionChanged += OnServerStatusChanged;
        RefreshServerStatus();
        _queue.Post(LoadProjectData);
    }

    // ── R1: 项目数据（标高 / 类型 / 文档键） ──
    private void LoadProjectData(UIApplication app)
    {
        // With no active document nothing is loaded and the controls keep what they had.
        Document? doc = app.ActiveUIDocument?.Document;
        if (doc == null)
        {
            return;
        }

        RevitUpdater.Register();

        // Sorting by elevation makes the default selection the lowest level.
        List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
        // Types without a category, and non-model categories such as annotations, are left out.
        // Display joins the family name and type name, which SaveTypeSettings and ApplyAutoMatch
        // compare as text.
        List<SymbolChoice> choices = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(s => s.Category != null && s.Category.CategoryType == CategoryType.Model)
            .Select(s => new SymbolChoice { Symbol = s, Display = s.FamilyName + Strings.cM() + s.Name, Category = s.Category.Name })
            .OrderBy(s => s.Display, NaturalStringComparer.Instance).ToList();
        string docKey = DocKey.For(doc);
        LinkedFileInfo? linked = null;
        // Saved state is restored only on a window's first load, only for the same document key,
        // and only if a link candidate is still found for the saved path.
        if (_curState == null && _savedState != null && _savedDocKey == docKey)
        {
            linked = CadLinkMatcher.FindLinkCandidate(doc, _savedState.FilePath);
        }

        Dispatcher.Invoke(() =>
        {
            _curDocKey = docKey;
            var prevLevel = levelCombo.SelectedItem as Level;
            levelCombo.ItemsSource = levels;
            // Each load creates new Level objects, so the previous selection is matched by Id. On
            // the first load the lowest level is chosen.
            levelCombo.SelectedItem = prevLevel != null
                ? levels.FirstOrDefault(l => l.Id == prevLevel.Id)
                : levels.FirstOrDefault();
            _blockChoices = choices;
            // Saved rows hold SymbolChoice objects from an earlier load. Each one is rebound by
            // ElementId to the fresh list, and a row whose type no longer exists gets
            // SetChoice(null).
            if (linked != null && _savedRows != null)
            {
                _curState = linked;
                _rows = _savedRows;
                foreach (var row in _rows)
                {
                    ElementId? cached = row.Choice?.Symbol?.Id;
                    SymbolChoice? choice = cached == null ? null : _blockChoices.FirstOrDefault(c => c.Symbol.Id == cached);
                    if (row.Choice != null) row.SetChoice(choice);
                }
                rowsList.ItemsSource = _rows;
                // The saved level replaces the selection made just above.
                if (_savedLevelId != null) levelCombo.SelectedItem = levels.FirstOrDefault(l => l.Id == _savedLevelId);
                ShowLinkState();
                summaryText.Text = Lang.T(Strings.cLN() + _rows.Count + Strings.cLn(), _rows.Count + Strings.cLO());
            }
            // This runs whether or not saved rows were restored, so the current rows always offer
            // the newest type list. Items.Refresh redraws rows whose contents changed in place.
            foreach (var row in _rows) row.Choices = _blockChoices;
            rowsList.Items.Refresh();
        });
    }

    /// <summary>
    /// A side-view transform disables the level combo, because ValidateReady does not require a
    /// level in that case.
    /// </summary>
    private void ShowLinkState()
    {
        if (_curState == null)
        {
            return;
        }
        bool sideView = CadLinkMatcher.IsSideView(_curState.Transform);
        statusText.Text = Path.GetFileName(_curState.FilePath) + (sideView ? Lang.T(Strings.CkU(), Strings.Cku()) : Lang.T(Strings.CkT(), Strings.Ckt()));
        statusText.Foreground = (Brush)Resources[Strings.pg()];
        openButton.IsEnabled = true;
        levelCombo.IsEnabled = !sideView;
        SetHint(sideView ? Lang.T(Strings.CkW(), Strings.Ckw()) : Lang.T(Strings.CkV(), Strings.Ckv()));
    }

    // 切文件
    private void OnPickClick(object sender, RoutedEventArgs e) { Hide(); _queue.Post(PickCad); }

    /// <summary>
    /// A CAD placed in a single view takes that view's generated level as the selected level. Any
    /// failure is swallowed and the selection stays as it was.
    /// </summary>
    private void SelectOwnerLevel(Document doc, ImportInstance cad)
    {
        try
        {
            View? view = cad.OwnerViewId == ElementId.InvalidElementId ? null : doc.GetElement(cad.OwnerViewId) as View;
            Level? ownerLevel = view?.GenLevel;
            if (ownerLevel == null) return;

            // Called from the queued PickCad, so the combo is changed through the dispatcher.
            Dispatcher.Invoke(() =>
            {
                if (levelCombo.ItemsSource is List<Level> levels)
                {
                    levelCombo.SelectedItem = levels.FirstOrDefault(l => l.Id == ownerLevel.Id);
                }
            });
        }
        catch { }
    }

    /// <summary>
    /// Opens the linked file with its shell-associated program. A missing file or a launch error
    /// becomes a notice.
    /// </summary>
    private void OnOpenFileClick(object sender, RoutedEventArgs e)
    {
        if (_curState == null || !File.Exists(_curState.FilePath)) { Msg.Notify(Lang.T(Strings.CkX(), Strings.Ckx()), Strings.Ckb()); return; }
        try { Process.Start(new ProcessStartInfo(_curState.FilePath) { UseShellExecute = true }); } catch (Exception ex) { Msg.Notify(ex.Message, Strings.Ckb()); }
    }

    /// <summary>
    /// Rebuilds every row from the CAD. For each block name a stored placement wins, and only names
    /// without one go to ApplyAutoMatch. Edits made in the current rows are replaced.
    /// </summary>
    private void ScanBlocks(Document doc)
    {
        if (_curState == null) return;
        if (!File.Exists(_curState.FilePath))
        {
            Dispatcher.Invoke(() => Msg.Notify(Lang.T(Strings.CkX(), Strings.Ckx()) + Strings.aC() + _curState.FilePath, Strings.Ckb()));
            return;
        }
        List<RowSnapshot> blocks = ReadBlocks(_curState);
        Dictionary<string, BlockMatch> matches = MatchBlocks(doc, _curState, blocks);
        PlacementGroup? stored = BlockLinkStorage.GetGroup(BlockLinkStorage.LoadMap(doc), _curState.FilePath);
        // 缓存标高 → 返回上次关联的标高
        Level? cachedLevel = null;
        // BuildPlacementGroup stores the level's UniqueId as Title, so the level is looked up by
        // that string. A missing or failing lookup leaves no cached level.
        try { cachedLevel = stored?.Title == null ? null : doc.GetElement(stored.Title) as Level; } catch { }
        Dispatcher.Invoke(() =>
        {
            var result = new List<BlockMapRow>();
            // Names are grouped case-insensitively and the key keeps the first spelling met. Count
            // is the number of block instances with that name.
            foreach (var g in blocks.GroupBy(b => b.Code, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, NaturalStringComparer.Instance))
            {
                var row = new BlockMapRow { BlockName = g.Key, Count = g.Count(), Choices = _blockChoices };
                PlacedBlock? placed = stored?.Placements.FirstOrDefault(p => string.Equals(p.Name, g.Key, StringComparison.OrdinalIgnoreCase));
                if (placed != null)
                {
                    // LinkId holds the type's UniqueId. If that type is gone, Choice stays null
                    // and the row is switched off.
                    row.Choice = _blockChoices.FirstOrDefault(c => c.Symbol.UniqueId == placed.LinkId);
                    // DRot shows OffsetX, DX shows OffsetY and DY shows Rotation, and
                    // BuildPlacementGroup reads them back in the same pairing. Invariant culture
                    // keeps the text readable by ParseNumber.
                    row.DRot = placed.OffsetX.ToString(Strings.UJ(), CultureInfo.InvariantCulture);
                    row.DX = placed.OffsetY.ToString(Strings.UJ(), CultureInfo.InvariantCulture);
                    row.DY = placed.Rotation.ToString(Strings.UJ(), CultureInfo.InvariantCulture);
                    row.IsOn = row.Choice != null;
                    row.Hint = Lang.T(Strings.cLo(), Strings.cLP());
                }
                else
                {
                    ApplyAutoMatch(row, matches);
                }
                result.Add(row);
            }
            _rows = result;
            rowsList.ItemsSource = _rows;
            ShowLinkState();
            // Restores the level that was stored with this file's mapping, overriding the
            // owner-view level chosen during PickCad.
            if (cachedLevel != null)
            {
                if (levelCombo.ItemsSource is List<Level> levels)
                {
                    levelCombo.SelectedItem = levels.FirstOrDefault(l => l.Id == cachedLevel.Id);
                }
            }
            // Reports the total number of instances and the number of distinct names.
            summaryText.Text = Lang.T(Strings.cLp() + blocks.Count + Strings.cLQ() + result.Count + Strings.cLn(), blocks.Count + Strings.cLq() + result.Count + Strings.cLO());
        });
    }

    /// <summary>按项目里已放置的族实例与 CAD 图块的位置重合投票，得出每个图块名最可能的族类型。</summary>
    private static Dictionary<string, BlockMatch> MatchBlocks(Document doc, LinkedFileInfo link, List<RowSnapshot> blocks)
    {
        // Keys are block names compared case-insensitively, matching how rows are grouped.
        var matches = new Dictionary<string, BlockMatch>(StringComparer.OrdinalIgnoreCase);
        if (blocks.Count == 0)
        {
            return matches;
        }

        // The inverse transform maps project coordinates into CAD coordinates, so instance centres
        // and block positions share one frame.
        Transform toCad = link.Transform.Inverse;
        // LoadCadUnits runs for this link's type before any MmToCadUnits call here. The grid cell
        // is 1000 mm in CAD units.
        CadLinkMatcher.LoadCadUnits(doc, link.TypeId);
        double cellSize = CadLinkMatcher.MmToCadUnits(1000d);

        // 族实例中心按网格分桶
        var buckets = new Dictionary<long, List<Tuple<double, double, ElementId>>>();
        foreach (FamilyInstance instance in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)))
        {
            try
            {
                // Instances of non-model types, instances not placed by a point, and instances
                // that throw are skipped one by one.
                if (instance.Symbol?.Category == null || instance.Symbol.Category.CategoryType != CategoryType.Model) continue;
                if (instance.Location is not LocationPoint) continue;
                if (!CadLinkMatcher.TryGetInstanceCenter(instance, toCad, out double x, out double y)) continue;

                // Floor keeps negative coordinates in the right cell. With cellSize 1000, x = 2500
                // and y = -300 land in cell (2, -1), not (2, 0).
                long key = CellKey((int)Math.Floor(x / cellSize), (int)Math.Floor(y / cellSize));
                if (!buckets.TryGetValue(key, out var bucket))
                {
                    bucket = new List<Tuple<double, double, ElementId>>();
                    buckets[key] = bucket;
                }
                bucket.Add(Tuple.Create(x, y, instance.Symbol.Id));
            }
            catch { }
        }

        // Each block name is matched on its own, with its instances voting for a type.
        foreach (var group in blocks.GroupBy(b => b.Code, StringComparer.OrdinalIgnoreCase))
        {
            var votes = new Dictionary<ElementId, int>();
            foreach (RowSnapshot block in group)
            {
                double margin = CadLinkMatcher.MmToCadUnits(300d);
                // When IsEnabled is set, the box spans Angle..Offset in X and Scale..Weight in Y.
                // Otherwise it is a square around OriginX, OriginY. Either way it is widened by 300 mm
                // on each side.
                double minX = block.IsEnabled ? block.Angle - margin : block.OriginX - margin;
                double maxX = block.IsEnabled ? block.Offset + margin : block.OriginX + margin;
                double minY = block.IsEnabled ? block.Scale - margin : block.OriginY - margin;
                double maxY = block.IsEnabled ? block.Weight + margin : block.OriginY + margin;

                ElementId? nearest = null;
                double nearestDistance = double.MaxValue;
                // The scan covers every cell the widened box touches. For minX -300 and maxX 1300
                // with cellSize 1000, that is cells -1 to 1.
                int lastCellX = (int)Math.Floor(maxX / cellSize);
                int lastCellY = (int)Math.Floor(maxY / cellSize);
                for (int cellX = (int)Math.Floor(minX / cellSize); cellX <= lastCellX; cellX++)
                {
                    for (int cellY = (int)Math.Floor(minY / cellSize); cellY <= lastCellY; cellY++)
                    {
                        if (!buckets.TryGetValue(CellKey(cellX, cellY), out var bucket)) continue;
                        foreach (var candidate in bucket)
                        {
                            // Whole cells are scanned, so candidates can lie outside the box. The
                            // winner is whichever candidate TryGetBlockDistance accepts with the
                            // smallest distance.
                            if (CadLinkMatcher.TryGetBlockDistance(block, candidate.Item1, candidate.Item2, out double distance) && distance < nearestDistance)
                            {
                                nearestDistance = distance;
                                nearest = candidate.Item3;
                            }
                        }
                    }
                }

                if (nearest != null)
                {
                    // Each block casts at most one vote, for the type of its nearest instance.
                    votes[nearest] = votes.TryGetValue(nearest, out int count) ? count + 1 : 1;
                }
            }

            // A name with no votes gets no entry, and ApplyAutoMatch then falls back to settings
            // and guessing.
            if (votes.Count == 0) continue;

            var top = votes.OrderByDescending(v => v.Value).First();
            // The total counts every block with this name, including those that found no instance,
            // so blocks without a match lower the ratio checked in ApplyAutoMatch.
            matches[group.Key] = new BlockMatch { ElementId = top.Key, score = top.Value, total = group.Count() };
        }
        return matches;
    }

    /// <summary>
    /// x fills the high 32 bits. The uint cast zero-extends y into the low 32 bits, so a negative y
    /// cannot change the high bits, and each (x, y) pair gets its own key.
    /// </summary>
    private static long CellKey(int x, int y) => ((long)x << 32) ^ (uint)y;

    /// <summary>
    /// Three tiers are tried in order: the location vote, the type saved in settings for this name,
    /// then a guess from the name. The vote must reach max(1, ceil(total × 0.6)), so 4 blocks need
    /// 3 votes and 1 block needs 1.
    /// </summary>
    private void ApplyAutoMatch(BlockMapRow row, Dictionary<string, BlockMatch>? matches)
    {
        if (matches != null && matches.TryGetValue(row.BlockName, out BlockMatch? match) && match.score >= Math.Max(1, (int)Math.Ceiling(match.total * 0.6)))
        {
            SymbolChoice? found = _blockChoices.FirstOrDefault(c => c.Symbol.Id == match.ElementId);
            if (found != null)
            {
                row.Choice = found;
                row.Hint = Lang.T(Strings.CkY() + match.score + Strings.aGN() + match.total, Strings.Cky() + match.score + Strings.aGN() + match.total);
                return;
            }
        }
        // The settings file is read again for each row. It maps block names to the Display text
        // written by SaveTypeSettings.
        if (SettingsFile.LoadSettings().TryGetValue(row.BlockName, out string? savedType))
        {
            SymbolChoice? found = _blockChoices.FirstOrDefault(c => string.Equals(c.Display, savedType, StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                row.Choice = found;
                row.Hint = Lang.T(Strings.CkZ(), Strings.Ckz());
                return;
            }
        }
        // SetChoice may receive null, which leaves the row without a type.
        SymbolChoice? guess = GuessChoice(row.BlockName, _blockChoices);
        row.SetChoice(guess);
        row.Hint = guess != null ? Lang.T(Strings.CLA(), Strings.CLa()) : Strings.p();
    }

    /// <summary>
    /// Only rows that have no type are filled, so manual and stored choices survive. The captured
    /// state keeps the queued work on the file shown at click time.
    /// </summary>
    private void OnAutoMatchClick(object sender, RoutedEventArgs e)
    {
        if (_curState == null) { Msg.Notify(Lang.T(Strings.CIX(), Strings.CIx()), Strings.Ckb()); return; }
        var state = _curState;
        _queue.Post(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null) return;
            var matches = MatchBlocks(doc, state, ReadBlocks(state));
            Dispatcher.Invoke(() =>
            {
                int found = 0;
                foreach (var row in _rows.Where(r => r.Choice == null))
                {
                    ApplyAutoMatch(row, matches);
                    if (row.Choice != null) found++;
                }
                // The hint reports how many empty rows received a type.
                SetHint(Lang.T(Strings.cLR() + found + Strings.cLr(), Strings.cLS() + found));
            });
        });
    }

    /// <summary>
    /// The row comes from the button's Tag. Cancelling the dialog leaves the row unchanged, and
    /// Cleared removes its type.
    /// </summary>
    private void OnPickTypeClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not BlockMapRow row) return;
        var picker = new TypePickerWindow(row.BlockName, _blockChoices, row.Choice, this);
        if (!picker.ShowDialog().GetValueOrDefault()) return;
        if (picker.Cleared)
        {
            row.Choice = null;
            row.Hint = Strings.p();
            return;
        }
        if (picker.Picked != null)
        {
            row.Choice = picker.Picked;
            row.Hint = Lang.T(Strings.CLB(), Strings.CLb());
        }
    }

    /// <summary>
    /// A type whose normalized display contains the whole key scores twice the key length. Any
    /// other type scores its longest common run, which can never exceed the key length, so
    /// containment always ranks higher.
    /// </summary>
    private static SymbolChoice? GuessChoice(string blockName, List<SymbolChoice> symbols)
    {
        string key = Normalize(blockName);
        // Keys shorter than two characters after normalizing are not guessed.
        if (key.Length < 2) return null;
        SymbolChoice? best = null;
        int bestScore = 0;
        bool tie = false;
        foreach (var symbol in symbols)
        {
            string display = Normalize(symbol.Display);
            int score = display.Contains(key) ? key.Length * 2 : LongestCommonRun(key, display);
            // A strictly better score clears the tie flag. An equal positive score sets it.
            if (score > bestScore) { bestScore = score; best = symbol; tie = false; }
            else if (score == bestScore && score > 0) { tie = true; }
        }
        // A best score under 3 or a shared top score yields no guess. For example, "KZ1" contained
        // in a display scores 6 and is accepted only if no other type also scores 6.
        if (bestScore < 3 || tie)
            return null;  // 识别度不足 / 全局部分重复 → 留空，提示用户手选
        return best;
    }

    /// <summary>
    /// Uppercases with the invariant culture and keeps only letters and digits, so "kz-1" and "KZ
    /// 1" both become "KZ1".
    /// </summary>
    private static string Normalize(string text) => new string((text ?? Strings.p()).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>最长公共连续子串的长度。</summary>
    private static int LongestCommonRun(string a, string b)
    {
        int m = 0;
        int[] prev = new int[b.Length + 1];
        for (int i = 1; i <= a.Length; i++)
        {
            int[] cur = new int[b.Length + 1];
            for (int j = 1; j <= b.Length; j++)
            {
                if (a[i - 1] == b[j - 1])
                {
                    cur[j] = prev[j - 1] + 1;
                    if (cur[j] > m) m = cur[j];
                }
            }
            prev = cur;
        }
        return m;
    }

    /// <summary>
    /// Only switched-on rows with a type are included. Title is the selected level's UniqueId, or
    /// null when no level is selected, as in side views.
    /// </summary>
    private PlacementGroup BuildPlacementGroup()
    {
        var result = new PlacementGroup { Title = (levelCombo.SelectedItem as Level)?.UniqueId };
        foreach (var r in _rows.Where(l => l.IsOn && l.Choice != null))
            result.Placements.Add(new PlacedBlock { Name = r.BlockName, LinkId = ((Element)r.Choice!.Symbol).UniqueId, OffsetX = ParseNumber(r.DRot), OffsetY = ParseNumber(r.DX), Rotation = ParseNumber(r.DY) });
        return result;
    }

    /// <summary>
    /// Parses with invariant culture and NumberStyles.Float. "12.5" gives 12.5, while "abc" or
    /// "1,5" give 0.
    /// </summary>
    private static double ParseNumber(string text)
    {
        if (!double.TryParse((text ?? Strings.p()).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            return 0d;
        }
        return value;
    }

    /// <summary>
    /// Ignored names are refreshed first. This file's group then replaces any earlier group under
    /// the normalized path key, and writing the map to the document needs the open transaction.
    /// </summary>
    private static void SaveGroup(Document doc, string filePath, PlacementGroup group)
    {
        CadLinkMatcher.RefreshIgnoredNames(doc, filePath, group, null);
        BlockLinkMap map = BlockLinkStorage.LoadMap(doc);
        map.Groups[BlockLinkStorage.NormalizeKey(filePath)] = group;
        using (var t = new Transaction(doc, Strings.CLC()))
        {
            t.Start();
            BlockLinkStorage.SaveMap(doc, map);
            TxCheck.CommitOrThrow(t);
        }
    }

    /// <summary>
    /// A level is required unless the link's transform is a side view.
    /// </summary>
    private bool ValidateReady()
    {
        if (_curState == null)
        {
            Msg.Notify(Lang.T(Strings.CIX(), Strings.CIx()), Strings.Ckb());
            return false;
        }
        if (levelCombo.SelectedItem == null && !CadLinkMatcher.IsSideView(_curState.Transform))
        {
            Msg.Notify(Lang.T(Strings.CLc(), Strings.CIz()), Strings.Ckb());
            return false;
        }
        return true;
    }

    /// <summary>
    /// Settings and the placement group are taken on the UI thread before posting, so the queued
    /// save uses the rows as they were at the click.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (!ValidateReady()) return;
        SaveTypeSettings();
        PlacementGroup group = BuildPlacementGroup();
        LinkedFileInfo state = _curState!;
        _queue.Post(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null) return;
            SaveGroup(doc, state.FilePath, group);
            RevitUpdater.Register();
            RevitServer.Assistant(app, state.FilePath);
            Dispatcher.Invoke(() => SetHint(Lang.T(Strings.cLs() + group.Placements.Count + Strings.cLn(), Strings.cLT() + group.Placements.Count + Strings.cLO())));
        });
    }

    /// <summary>
    /// An empty group stops before settings are saved. Otherwise the mapping is saved first, then
    /// revision rows are built and shown for review before anything is applied.
    /// </summary>
    private void OnPlaceClick(object sender, RoutedEventArgs e)
    {
        if (!ValidateReady()) return;
        PlacementGroup group = BuildPlacementGroup();
        if (group.Placements.Count == 0)
        {
            Msg.Notify(Lang.T(Strings.CLD(), Strings.CLd()), Strings.Ckb());
            return;
        }
        SaveTypeSettings();
        LinkedFileInfo state = _curState!;
        Level? level = levelCombo.SelectedItem as Level;
        SetHint(Lang.T(Strings.Chn(), Strings.ChO()));
        _queue.Post(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null) return;
            try
            {
                SaveGroup(doc, state.FilePath, group);
                List<ColumnRevisionRow> revisions = CadLinkMatcher.BuildRevisionRows(doc, state, group, ReadBlocks(state), out string message);
                if (revisions.Count == 0)
                {
                    Dispatcher.Invoke(() =>
                    {
                        SetHint(message);
                        Msg.Notify(Lang.T(Strings.Chu(), Strings.ChV()), Strings.Ckb());
                    });
                }
                else
                {
                    bool accepted = false;
                    // Dispatcher.Invoke waits for the modal dialog to close, so accepted holds the
                    // user's answer when checked below.
                    Dispatcher.Invoke(() =>
                    {
                        var review = new ColumnRevisionWindow(message, revisions, this);
                        accepted = review.ShowDialog().GetValueOrDefault();
                    });
                    if (accepted)
                    {
                        // The level chosen in the UI is read again from the document by Id before
                        // revisions are applied.
                        Level? target = level == null ? null : doc.GetElement(level.Id) as Level;
                        string report = CadLinkMatcher.ApplyRevisions(doc, state, group, target, revisions);
                        // Rescanning rebuilds the rows from the updated mapping, replacing the
                        // current rows.
                        ScanBlocks(doc);
                        Dispatcher.Invoke(() =>
                        {
                            SetHint(report);
                            Msg.Notify(report, Strings.Ckb());
                        });
                    }
                }
                // This runs after the mapping is saved, whether or not revisions were applied, but
                // it is skipped if anything above throws.
                RevitUpdater.Register();
                RevitServer.Assistant(app, state.FilePath);
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => Msg.Notify(ex.Message, Strings.Ckb()));
            }
        });
    }

    /// <summary>
    /// When RevitServer.RequestRows returns null, the blocks are read from the file by
    /// CadLinkMatcher.ReadCadBlocks.
    /// </summary>
    private static List<RowSnapshot> ReadBlocks(LinkedFileInfo link) => RevitServer.RequestRows(link.FilePath, 4000) ?? CadLinkMatcher.ReadCadBlocks(link.FilePath);

    /// <summary>
    /// Needs the ready check and a server connection for the file. The mapping is not saved and the
    /// rows are not rescanned here.
    /// </summary>
    private void OnAutoReviseClick(object sender, RoutedEventArgs e)
    {
        if (!ValidateReady()) return;
        // Revising needs the check below to pass and reads blocks only through RevitServer.RequestRows, with
        // no fallback to CadLinkMatcher.ReadCadBlocks. A null result stops with a notice. The
        // mapping is not saved here.
        if (!RevitServer.Connected(_curState!.FilePath))
        {
            // The log line records the file path and the list of connected endpoints.
            FileLog.A(Strings.CLE() + _curState.FilePath + Strings.CLe() + string.Join(Strings.Bz(), RevitServer.Endpoints()) + Strings.bA());
            Msg.Notify(Lang.T(Strings.CLF(), Strings.CLf()), Strings.Ckb());
            return;
        }
        PlacementGroup group = BuildPlacementGroup();
        LinkedFileInfo state = _curState;
        SetHint(Lang.T(Strings.CLG(), Strings.CLg()));
        _queue.Post(app =>
        {
            Document? doc = app.ActiveUIDocument?.Document;
            if (doc == null) return;
            try
            {
                List<RowSnapshot>? blocks = RevitServer.RequestRows(state.FilePath, 4000);
                if (blocks == null)
                {
                    Dispatcher.Invoke(() => Msg.Notify(Lang.T(Strings.cLM(), Strings.cLm()), Strings.Ckb()));
                    return;
                }
                // Uses BuildColumnRows and, once accepted, PersistRevisions, unlike the place
                // path, which uses BuildRevisionRows and ApplyRevisions.
                List<ColumnRevisionRow> revisions = CadLinkMatcher.BuildColumnRows(doc, state, group, blocks, out string message);
                if (revisions.Count == 0)
                {
                    Dispatcher.Invoke(() =>
                    {
                        SetHint(message);
                        Msg.Notify(Lang.T(Strings.cLt(), Strings.cLU()), Strings.Ckb());
                    });
                    return;
                }
                bool accepted = false;
                Dispatcher.Invoke(() => accepted = new ColumnRevisionWindow(message, revisions, this).ShowDialog().GetValueOrDefault());
                if (!accepted) return;
                string saved = CadLinkMatcher.PersistRevisions(doc, state, revisions);
                Dispatcher.Invoke(() =>
                {
                    SetHint(saved);
                    Msg.Notify(saved, Strings.Ckb());
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => Msg.Notify(ex.Message, Strings.Ckb()));
            }
        });
    }

    /// <summary>
    /// Unsubscribing from the static event lets the closed window be released. The rows list is
    /// stored by reference and reused by the next window for the same document.
    /// </summary>
    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        RevitServer.OnConnectionChanged -= OnServerStatusChanged;
        if (_curState != null)
        {
            _savedDocKey = _curDocKey;
            _savedState = _curState;
            _savedRows = _rows;
            _savedLevelId = (levelCombo.SelectedItem as Level)?.Id;
        }
    }

    /// <summary>
    /// Writes block name to Display for each active row, which the second tier of ApplyAutoMatch
    /// reads back.
    /// </summary>
    private void SaveTypeSettings()
    {
        SettingsFile.SaveSettings(_rows.Where(r => r.IsOn && r.Choice != null).Select(r => new KeyValuePair<string, string>(r.BlockName, r.Choice!.Display)));
    }

    /// <summary>
    /// BeginInvoke queues the refresh on the window's dispatcher without blocking the code that
    /// raised the event.
    /// </summary>
    private void OnServerStatusChanged()
    {
        Dispatcher.BeginInvoke(new Action(RefreshServerStatus));
    }

    private void RefreshServerStatus()
    {
        List<string> clients = RevitServer.Endpoints();
        string counts = Lang.T(Strings.CLH() + RevitServer.appliedRowCount + Strings.CLh() + RevitServer.sentRowCount + Strings.QW(), Strings.CLI() + RevitServer.appliedRowCount + Strings.CLi() + RevitServer.sentRowCount);
        // The failure part is added only when changeCount is positive.
        string failures = RevitServer.changeCount <= 0
            ? Strings.p()
            : Lang.T(Strings.CLJ() + RevitServer.changeCount + Strings.QW(), Strings.CLj() + RevitServer.changeCount);
        string tail = counts + failures + Strings.bA();
        warningText.Text = (clients.Count == 0
            ? Lang.T(Strings.CLL(), Strings.CLl())
            : Lang.T(Strings.CLK() + string.Join(Strings.Bz(), clients), Strings.CLk() + string.Join(Strings.Bz(), clients))) + tail;
        // Green when at least one client is connected, otherwise the theme brush under the key
        // from Strings.qy().
        warningText.Foreground = clients.Count == 0 ? (Brush)Resources[Strings.qy()] : new SolidColorBrush(Color.FromRgb(22, 163, 74));
    }

    private void SetHint(string text)
    {
        hintText.Text = text;
    }

    /// <summary>
    /// In light mode the brushes from the XAML stay as they are. Dark mode overrides them by
    /// resource key.
    /// </summary>
    private void ApplyTheme(bool dark)
    {
        if (dark)
        {
            SetBrush(Strings.DZ(), Strings.Dz());
            SetBrush(Strings.eJ(), Strings.da());
            SetBrush(Strings.Uy(), Strings.dc());
            SetBrush(Strings.pg(), Strings.dd());
            SetBrush(Strings.qy(), Strings.ek());
            SetBrush(Strings.UZ(), Strings.ek());
            SetBrush(Strings.eO(), Strings.db());
            SetBrush(Strings.Uz(), Strings.uA());
            SetBrush(Strings.dG(), Strings.db());
            SetBrush(Strings.dg(), Strings.dc());
            SetBrush(Strings.eM(), Strings.db());
        }
    }

    /// <summary>
    /// ColorConverter parses the colour text, and text it cannot parse throws.
    /// </summary>
    private void SetBrush(string key, string color) { Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }

    // ── R2: 选 CAD 并扫描 ──
    private void PickCad(UIApplication app)
    {
        // Runs from the queue while the window is hidden. The finally block shows the window again
        // after a pick, a cancel or an error.
        try
        {
            UIDocument uiDoc = app.ActiveUIDocument;
            Reference picked = uiDoc.Selection.PickObject(ObjectType.Element, new CADSelectionFilter(), Lang.T(Strings.CLm(), Strings.CLN()));
            ImportInstance? cad = uiDoc.Document.GetElement(picked) as ImportInstance;
            CADLinkType? link = cad == null ? null : uiDoc.Document.GetElement(cad.GetTypeId()) as CADLinkType;
            // Only a CAD that is an external file reference is accepted, because its path is
            // needed for reading blocks and for storage keys.
            if (link == null || !link.IsExternalFileReference())
            {
                Dispatcher.Invoke(() => Msg.Notify(Lang.T(Strings.cLL(), Strings.cLl()), Strings.Ckb()));
                return;
            }
            string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(link.GetExternalFileReference().GetAbsolutePath());
            // cad is not null here, because a non-null link was read from cad's type.
            _curState = new LinkedFileInfo { FilePath = path, Transform = cad!.GetTransform(), TypeId = link.Id };
            // Because _curState is already set, this reload skips restoring saved state and only
            // refreshes levels and types.
            LoadProjectData(app);
            SelectOwnerLevel(uiDoc.Document, cad);
            ScanBlocks(uiDoc.Document);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
        catch (Exception ex) { Dispatcher.Invoke(() => Msg.Notify(ex.Message, Strings.Ckb())); return; }
        finally { Dispatcher.Invoke(ShowAndActivate); }
    }

    private void ShowAndActivate()
    {
        Show();
        Activate();
    }

    /// <summary>
    /// Holds the voting result for one block name: the winning type, its vote count and the name's
    /// total instance count.
    /// </summary>
    private class BlockMatch
    {
        public ElementId? ElementId;
        public int score;
        public int total;
    }
}
