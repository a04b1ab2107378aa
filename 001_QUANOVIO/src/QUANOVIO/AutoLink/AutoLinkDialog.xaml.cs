/*
 * Ranks the files of a scanned folder as replacement candidates for each existing RVT or CAD link,
 * by name, using exact, prefix or suffix, and fuzzy matching, then fills the relink grids. RVT
 * relinking assigns each file to at most one link through a single greedy pass over all links'
 * candidates, best match first. CAD relinking preselects each link's own top candidate
 * independently. Each row's PropertyChanged event refreshes the summary statistics, and
 * RefreshExistingDwgLinks can rebuild the CAD link list from the open document before a scan.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using App.Failures;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;
using static QUANOVIO.Shared.SafeScan;
using Strings = Resources.Strings;

namespace QUANOVIO.AutoLink
{
    public partial class AutoLinkDialog : Window
    {
        /// <summary>
        /// Compares lowercased names without extension against the lowercased keyword and skips the
        /// link's current file. Exact means the names are equal. Partial means the name is longer
        /// and starts or ends with the keyword, scored as keyword length over name length: "tower"
        /// against "tower_v2" gives 5/8 = 0.625. Every other file becomes fuzzy when fuzzy matching
        /// is wanted, even with score 0. An exact name whose kind is not wanted cannot count as
        /// partial, so it falls to fuzzy or is skipped.
        /// </summary>
        private List<CandidateItem> FilterCandidates(
            string keyword,
            IEnumerable<CandidateItem> pool,
            string originalPath,
            bool wantExact,
            bool wantPartial,
            bool wantFuzzy)
        {
            string o = (keyword ?? "").ToLowerInvariant();

            var list = new List<CandidateItem>();

            foreach (var f in pool)
            {
                if (originalPath != null &&
                    string.Equals(f.FullPath, originalPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                string n = (f.NameWithoutExt ?? "").ToLowerInvariant();

                bool isExact = (n == o);
                bool isPartial = !isExact && o.Length > 0 &&
                                 n.Length > o.Length &&
                                 (n.StartsWith(o, StringComparison.Ordinal) ||
                                  n.EndsWith(o, StringComparison.Ordinal));

                // Both values are computed for every file whatever its kind; the LCS length only
                // breaks ties in the sort.
                int lcs = FuzzyMatch.LongestCommonSubsequence(o, n);
                double fuzzyScore = FuzzyMatch.Match(o, n, false, false, true).Score;

                MatchKind kind;
                double score;

                if (wantExact && isExact)
                {
                    kind = MatchKind.Exact;
                    score = 1.0;
                }
                else if (wantPartial && isPartial)
                {
                    kind = MatchKind.Partial;
                    score = n.Length > 0 ? (double)o.Length / n.Length : 0.0;
                }
                else if (wantFuzzy)
                {
                    kind = MatchKind.Fuzzy;
                    score = fuzzyScore;
                }
                else
                {
                    continue;
                }

                list.Add(new CandidateItem
                {
                    FullPath = f.FullPath,
                    DisplayName = f.DisplayName,
                    NameWithoutExt = f.NameWithoutExt,
                    LcsLength = lcs,
                    Score = score,
                    Kind = kind
                });
            }

            // The list is presorted by kind, score, LCS length and name length, and the final
            // order comes from FuzzyMatch.Order with kind, score and path as keys.
            return FuzzyMatch.Order(list
                    .OrderBy(c => KindOrder(c.Kind))            // 优先级：完全 > 部分 > 其他
                    .ThenByDescending(c => c.Score)             // 得分高的在前
                    .ThenByDescending(c => c.LcsLength)         // LCS 长的在前
                    .ThenBy(c => c.NameWithoutExt.Length)       // 名字短的在前
                    .ToList(),
                c => KindOrder(c.Kind),
                c => c.Score,
                c => c.FullPath);
        }

        private void OnRelinkRetry(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_relinkFolderPath))
                ScanRelinkFolder(_relinkFolderPath);
        }

        // 在文件夹 folder 中扫描 rvt，并用 FileName 和 FilePath 做模糊匹配
        private void ScanRelinkFolder(string folder)
        {
            // Without existing links there is nothing to match, so the folder is not even
            // recorded.
            if (_existingLinks.Count == 0)
            {
                RelinkNoLinksText.Visibility = System.Windows.Visibility.Visible;
                RelinkStatusText.Visibility = System.Windows.Visibility.Collapsed;
                RelinkDataGrid.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            _relinkFolderPath = folder;
            RelinkFolderBox.Text = folder;
            RelinkFolderBox.Foreground = System.Windows.Media.Brushes.Black;
            RelinkRescanButton.IsEnabled = true;
            RelinkNoLinksText.Visibility = System.Windows.Visibility.Collapsed;

            List<CandidateItem> pool;
            try
            {
                // 扫描文件夹中的所有 .rvt 文件 — per-folder latest-here when needed (server-open + full scan can be slow on a share)
                IEnumerable<string> files = FilesWithProgress(folder, Strings.aoQ())
                    .Where(f => !IsCurrent(f));
                if (RelinkLatestCheck.IsChecked == true)
                    files = PerFolder.Latest(files);

                pool = files
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Select(f => new CandidateItem
                    {
                        FullPath = f,
                        DisplayName = GetRelativePath(folder, f),
                        NameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(f)
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                Msg.Show(
                    Lang.T("读取文件出错: " + ex.Message, "Error reading files: " + ex.Message),
                    Lang.T("错误", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (pool.Count == 0)
            {
                _relinkItems.Clear();
                RelinkStatusText.Text = Lang.T(Strings.BYs(), Strings.BYT());
                RelinkStatusText.Visibility = System.Windows.Visibility.Visible;
                RelinkDataGrid.Visibility = System.Windows.Visibility.Collapsed;
                UpdateRelinkStats();
                return;
            }

            RelinkStatusText.Text = Lang.T(Strings.BYt(), Strings.BYU());

            // 先判断用户勾了哪些策略
            bool wantExact = ExactMatchCheck?.IsChecked == true;
            bool wantPartial = PartialMatchCheck?.IsChecked == true;
            bool wantFuzzy = FuzzyMatchCheck?.IsChecked == true;

            if (!wantExact && !wantPartial && !wantFuzzy)
            {
                wantFuzzy = true;   // 至少保证有一个
            }

            _relinkItems.Clear();

            // One candidate list per link, in _existingLinks order, so index i lines up with
            // picks[i] and with the row loop below.
            List<List<CandidateItem>> perLink = _existingLinks
                .Select(link => FilterCandidates(link.FileName, pool, link.FilePath, wantExact, wantPartial, wantFuzzy))
                .ToList();

            // Each file is proposed to one link only; the best matches over all links are assigned first.
            CandidateItem[] picks = new CandidateItem[_existingLinks.Count];
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The candidates of all links are merged and ranked together. For example, if B has an
            // exact match on x.rvt and A has x.rvt only as a partial match, B takes x first and A
            // gets nothing, even though x still appears in A's candidate list. Zero-score fuzzy
            // entries are never picked.
            foreach (var entry in perLink
                         .SelectMany((list, i) => list.Where(c => c.Score > 0.0).Select(c => new { Index = i, Code = c }))
                         .OrderBy(p => KindOrder(p.Code.Kind))
                         .ThenByDescending(p => p.Code.Score)
                         .ThenByDescending(p => p.Code.LcsLength))
            {
                // A link keeps its first pick, and a file, compared case-insensitively, goes to
                // the first link that claims it.
                if (picks[entry.Index] == null && !taken.Contains(entry.Code.FullPath))
                {
                    picks[entry.Index] = entry.Code;
                    taken.Add(entry.Code.FullPath);
                }
            }

            int index = -1;
            foreach (ExistingLinkInfo link in _existingLinks)
            {
                index++;
                CandidateItem pick = picks[index];
                bool hasPick = pick != null;

                // A row without a pick starts disabled but still lists all its candidates for
                // manual choice.
                var item = new RelinkItem
                {
                    LinkTypeId = link.LinkTypeId,
                    OriginalPath = link.FilePath,
                    OriginalName = System.IO.Path.GetFileName(link.FilePath),
                    Candidates = new System.Collections.ObjectModel.ObservableCollection<CandidateItem>(perLink[index]),
                    SelectedCandidate = hasPick ? pick : null,
                    IsEnabled = hasPick,
                };
                // Keeps the summary and buttons current when the user edits a row.
                item.PropertyChanged += (s2, e2) =>
                {
                    if (e2.PropertyName == "SelectedCandidate" || e2.PropertyName == "IsEnabled")
                        UpdateRelinkStats();
                };
                _relinkItems.Add(item);
            }

            bool hasItems = _relinkItems.Count > 0;
            RelinkStatusText.Visibility = hasItems ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            RelinkDataGrid.Visibility = hasItems ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            UpdateRelinkStats();
        }

        private void OnDwgRelinkRetry(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_dwgRelinkFolderPath))
                ScanDwgRelinkFolder(_dwgRelinkFolderPath);
        }

        // Re-reads the linked CAD files from the open document.
        private void RefreshExistingDwgLinks()
        {
            // Without a document the existing list is left unchanged.
            Document doc = _uiApp?.ActiveUIDocument?.Document;
            if (doc == null) return;

            // One entry per link type: instances that are not linked, and repeated instances of
            // the same type, are skipped. The file path is taken from LinkPath.Of when it gives
            // one, otherwise from the type name with the extension appended if missing.
            // OwnerViewId comes from the first instance found, and a failing instance is skipped.
            _existingDwgLinks.Clear();
            foreach (ImportInstance instance in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
            {
                try
                {
                    if (!instance.IsLinked) continue;
                    Element linkType = doc.GetElement(instance.GetTypeId());
                    if (linkType == null) continue;
                    if (_existingDwgLinks.Any(l => l.LinkTypeId == linkType.Id)) continue;

                    string name = linkType.Name ?? string.Empty;
                    if (string.IsNullOrEmpty(name)) continue;
                    if (!name.EndsWith(Strings.amJ(), StringComparison.OrdinalIgnoreCase))
                        name += Strings.amJ();

                    string filePath = name;
                    string linkPath = LinkPath.Of(linkType);
                    if (!string.IsNullOrEmpty(linkPath))
                        filePath = linkPath;

                    _existingDwgLinks.Add(new ExistingDwgLinkInfo
                    {
                        LinkTypeId = linkType.Id,
                        FilePath = filePath,
                        IsLink = true,
                        OwnerViewId = instance.OwnerViewId
                    });
                }
                catch { }
            }
        }

        private void ScanDwgRelinkFolder(string folder)
        {
            // Only entries flagged IsLink are matched.
            var links = _existingDwgLinks.Where(l => l.IsLink).ToList();

            if (links.Count == 0)
            {
                DwgNoLinksText.Visibility = Visibility.Visible;
                DwgRelinkStatusText.Visibility = Visibility.Collapsed;
                DwgRelinkDataGrid.Visibility = Visibility.Collapsed;
                return;
            }

            _dwgRelinkFolderPath = folder;
            DwgRelinkFolderBox.Text = folder;
            DwgRelinkFolderBox.Foreground = Brushes.Black;
            DwgRelinkRescanButton.IsEnabled = true;
            DwgNoLinksText.Visibility = Visibility.Collapsed;

            List<CandidateItem> candidatePool;
            try
            {
                // Server-open + full recursive scan can be slow on network shares — show progress and keep the UI responsive.
                candidatePool = FilesWithProgress(folder, Strings.BYY())
                    .OrderBy(f => f, new LogicalStringComparer())
                    .Select(f => new CandidateItem
                    {
                        FullPath = f,
                        DisplayName = GetRelativePath(folder, f),
                        NameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(f)
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                Msg.Show(Lang.T("读取文件出错: " + ex.Message, "Error reading files: " + ex.Message),
                    Lang.T("错误", "Error"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (candidatePool.Count == 0)
            {
                _dwgRelinkItems.Clear();
                DwgRelinkStatusText.Text = Lang.T(Strings.ByM(), Strings.Bym());
                DwgRelinkStatusText.Visibility = Visibility.Visible;
                DwgRelinkDataGrid.Visibility = Visibility.Collapsed;
                UpdateDwgRelinkStats();
                return;
            }

            DwgRelinkStatusText.Text = Lang.T(Strings.BYt(), Strings.BYU());

            // These three flags are passed to FilterCandidates as its exact, partial and fuzzy
            // switches; fuzzy is forced on when none is checked.
            bool scanName = DwgExactMatchCheck?.IsChecked == true;
            bool scanSize = DwgPartialMatchCheck?.IsChecked == true;
            bool scanOther = DwgFuzzyMatchCheck?.IsChecked == true;
            if (!scanName && !scanSize && !scanOther) scanOther = true;

            _dwgRelinkItems.Clear();

            foreach (var linfo in links)
            {
                List<CandidateItem> candidates = FilterCandidates(linfo.FileName, candidatePool, linfo.FilePath, scanName, scanSize, scanOther);
                // Each link takes its own top candidate when its score is above zero, so two links
                // can preselect the same file.
                CandidateItem best = candidates.FirstOrDefault();
                bool bestValid = IsValidCandidate(best);

                var item = new DwgRelinkItem
                {
                    LinkTypeId = linfo.LinkTypeId,
                    OriginalPath = linfo.FilePath,
                    OriginalName = System.IO.Path.GetFileName(linfo.FilePath),
                    IsLink = linfo.IsLink,
                    OwnerViewId = linfo.OwnerViewId,
                    Candidates = new System.Collections.ObjectModel.ObservableCollection<CandidateItem>(candidates),
                    SelectedCandidate = bestValid ? best : null,
                    IsEnabled = bestValid,
                };
                item.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "SelectedCandidate" || e.PropertyName == "IsEnabled")
                        UpdateDwgRelinkStats();
                };
                _dwgRelinkItems.Add(item);
            }

            bool hasItems = _dwgRelinkItems.Count > 0;
            DwgRelinkStatusText.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
            DwgRelinkDataGrid.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
            UpdateDwgRelinkStats();
        }
    }
}
