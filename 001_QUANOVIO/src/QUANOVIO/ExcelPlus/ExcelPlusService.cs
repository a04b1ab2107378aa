/*
 * Merges, extracts and splits tables read through CsvFiles.GetSheetsWithRows and written through
 * CsvFiles.SaveSheetFiles, and reports the outcome in a Report rather than throwing for most
 * failures. Each operation first resolves a header for every sheet, either from its first row or
 * from generated column letters. Rows are then placed into a target column layout through a
 * case-insensitive name-to-index dictionary, and sheet names are made unique within one output. In
 * the single-sheet modes the header can keep growing while rows are gathered, so the extra source
 * column is appended and every row widened only after all input has been read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Resources;
using static Resources.Strings;
using App.Failures;
using Path = System.IO.Path;

namespace QUANOVIO.ExcelPlus
{
    public static class ExcelPlusService
    {
        /// <summary>
        /// Result of one operation: counts, written paths and message lines. Error is set when an
        /// operation stops early, so callers check Error instead of catching exceptions.
        /// </summary>
        public class Report
        {
            public int SheetCount;
            public int RowCount;
            /// <summary>
            /// Rows removed as duplicates, summed over every sheet of the operation.
            /// </summary>
            public int DroppedCount;
            public string Error;
            public List<string> Files = new List<string>();
            public List<string> Lines = new List<string>();
        }

        /// <summary>
        /// Verilən faylların bütün vərəqlərindən unikal sütun başlıqlarını
        /// ilk görünmə sırası ilə qaytarır. firstRowIsHeader false olduqda başlıqlar A, B, C... sayılır.
        /// </summary>
        public static List<string> CollectHeaders(IList<string> files, bool firstRowIsHeader)
        {
            var result = new List<string>();
            // Maps each header to its index in result, ignoring case, so "Name" and "name" become
            // one column under the spelling seen first.
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (files == null) return result;
            foreach (var f in files)
            {
                List<KeyValuePair<string, List<string[]>>> sheets;
                // An unreadable file is skipped without a message here, while MergeFiles logs the
                // same failure.
                try { sheets = CsvFiles.GetSheetsWithRows(f); }
                catch { continue; }
                foreach (var ws in sheets)
                {
                    // Empty sheets are skipped because ResolveHeader reads rows[0].
                    if (ws.Value.Count == 0) continue;
                    foreach (var h in ResolveHeader(ws.Value, firstRowIsHeader))
                        AddHeaderUnique(result, seen, h);
                }
            }
            return result;
        }

        /// <summary>
        /// Requires a non-empty rows list when firstRowIsHeader is true. A blank or null header
        /// cell is named by ColumnLetters for its 1-based position, so ["Id", "", "Qty"] becomes
        /// Id, ColumnLetters(2), Qty. Repeated names are kept as they are, and later mapping sends
        /// them to one target index.
        /// </summary>
        static List<string> ResolveHeader(List<string[]> rows, bool firstRowIsHeader)
        {
            if (!firstRowIsHeader) return MaxColHeader(rows);
            var row0 = rows[0];
            var res = new List<string>(row0.Length);
            for (int i = 0; i < row0.Length; i++)
            {
                string h = (row0[i] ?? p()).Trim();
                res.Add(h.Length > 0 ? h : SpreadsheetFile.ColumnLetters(i + 1));
            }
            return res;
        }

        /// <summary>
        /// Birləşdirmə ("files") / merge the given files. oneSheet: hamısı tək vərəqə,
        /// yoxsa hər giriş vərəqi ayrı vərəq. columnOrder verilərsə
        /// çıxış sütun sırası və doldurma məhz oradakı sırayla olur; verilməzsə ənənəvi
        /// "ilk görünmə sırası" əməliyyatı qalır.
        /// </summary>
        public static Report MergeFiles(IList<string> files, string outPath, bool oneSheet, bool firstRowIsHeader,
            IList<string> columnOrder, bool removeDuplicates)
        {
            var report = new Report();
            // An empty or null file list writes nothing and returns only the error.
            if (files == null || files.Count == 0) { report.Error = t(zF(), zf()); return report; }

            var outSheets = new List<SpreadsheetFile.Sheet>();
            var uniqueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Header of the source column that is appended in single-sheet mode.
            string fileCol = t(zG(), zg());

            // With a columnOrder, the layout is fixed up front and source columns whose header is
            // not listed are dropped. A name listed twice maps to its first position, so the later
            // copy of that column stays at p() in every row.
            bool hasOrder = columnOrder != null && columnOrder.Count > 0;
            var header = hasOrder ? columnOrder.ToList() : new List<string>();
            var colIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Count; i++)
                if (!colIndex.ContainsKey(header[i])) colIndex[header[i]] = i;

            var oneSheetRows = new List<string[]>();
            var oneSheetSrc = new List<string>();

            foreach (var file in files)
            {
                List<KeyValuePair<string, List<string[]>>> sheets;
                try { sheets = CsvFiles.GetSheetsWithRows(file); }
                catch (Exception ex) { report.Lines.Add(Cx() + Path.GetFileName(file) + Cu() + ex.Message); continue; }
                if (sheets.Count == 0) { report.Lines.Add(Cx() + Path.GetFileName(file) + t(zH(), zh())); continue; }

                foreach (var ws in sheets)
                {
                    var rows = ws.Value; if (rows.Count == 0) continue;
                    var wsHeader = ResolveHeader(rows, firstRowIsHeader);
                    // Without a header row, dataRows is the same list as rows, so every change
                    // goes to the normalized or cloned rows built below.
                    List<string[]> dataRows = firstRowIsHeader ? rows.Skip(1).ToList() : rows;

                    if (!oneSheet)
                    {
                        // Examples of the resulting names: with one file that holds sheets S1 and
                        // S2, the sheets keep the names S1 and S2. A file that holds a single
                        // sheet takes the file name. In a merge of several files, a file with
                        // several sheets yields names built as file name + dW() + sheet key.
                        string name = files.Count == 1 || sheets.Count == 1
                            ? (sheets.Count == 1 ? Path.GetFileNameWithoutExtension(file) : ws.Key)
                            : Path.GetFileNameWithoutExtension(file) + dW() + ws.Key;
                        List<string> hdr; List<string[]> norm;
                        if (hasOrder)
                        {
                            hdr = columnOrder.ToList();
                            norm = dataRows.Select(r => NormalizeCopy(r, wsHeader, colIndex, header.Count)).ToList();
                        }
                        else
                        {
                            hdr = wsHeader; norm = dataRows.Select(r => (string[])r.Clone()).ToList();
                        }
                        // A keyColumn of -1 matches no index, so every column takes part in the
                        // comparison.
                        int removed = removeDuplicates ? RemoveDuplicateRows(norm, keyColumn: -1) : 0;
                        report.DroppedCount += removed;
                        // uniqueNames is shared across the whole merge, so sheets from different
                        // files cannot collide.
                        outSheets.Add(new SpreadsheetFile.Sheet { Name = UniqueSheetName(name, uniqueNames), Headers = hdr, Rows = norm });
                        report.RowCount += norm.Count;
                        report.Lines.Add(zI() + Path.GetFileName(file) + zi() + ws.Key
                            + t(Cu() + FormatCount(norm.Count) + zj(), Cu() + FormatCount(norm.Count) + zK())
                            + (removed > 0 ? t(zk() + FormatCount(removed) + zL(), HG() + FormatCount(removed) + zl()) : p()));
                    }
                    else
                    {
                        // Without a columnOrder, the header grows as new names appear. Rows
                        // normalized earlier stay narrower, and they are padded in the widening
                        // pass after the loop.
                        if (!hasOrder) foreach (var h in wsHeader) AddHeaderUnique(header, colIndex, h);

                        int taken = 0;
                        string srcLabel = (sheets.Count > 1 ? Path.GetFileName(file) + zi() + ws.Key : Path.GetFileName(file));
                        foreach (var r in dataRows)
                        {
                            // The row is normalized to the header width at this moment. Example:
                            // after a sheet with A,B, its rows have width 2; a later sheet that
                            // adds C makes new rows width 3.
                            oneSheetRows.Add(NormalizeCopy(r, wsHeader, colIndex, header.Count));
                            oneSheetSrc.Add(srcLabel);
                            taken++;
                        }
                        report.Lines.Add(zI() + Path.GetFileName(file) + zi() + ws.Key
                            + t(Cu() + FormatCount(taken) + zj(), Cu() + FormatCount(taken) + zK()));
                    }
                }
            }

            if (oneSheet)
            {
                // Every input sheet was empty or held only a header row.
                if (oneSheetRows.Count == 0) { report.Error = t(zM(), zm()); return report; }
                // baseCols is the final data width. Each row is copied into an array of
                // baseCols+1, null gaps are set to p(), and the source label goes last. For
                // example, ["1","x"] with baseCols 3 becomes ["1","x",p(),label].
                int baseCols = header.Count;
                header.Add(fileCol);
                for (int i = 0; i < oneSheetRows.Count; i++)
                {
                    var ext = new string[header.Count];
                    Array.Copy(oneSheetRows[i], ext, Math.Min(oneSheetRows[i].Length, baseCols));
                    for (int j = 0; j < baseCols; j++) if (ext[j] == null) ext[j] = p();
                    ext[baseCols] = oneSheetSrc[i];
                    oneSheetRows[i] = ext;
                }
                if (removeDuplicates)
                {
                    // The source column is excluded from the key, so the same record from two
                    // files counts as a duplicate and only its first occurrence is kept.
                    int removed = RemoveDuplicateRows(oneSheetRows, keyColumn: baseCols);
                    report.DroppedCount += removed;
                    if (removed > 0) report.Lines.Add(t(zN() + FormatCount(removed) + zn(), zI() + FormatCount(removed) + zO()));
                }
                // Assigned rather than added, so the count reflects rows left after removing
                // duplicates.
                report.RowCount = oneSheetRows.Count;
                outSheets.Add(new SpreadsheetFile.Sheet { Name = t(zo(), zP()), Headers = header, Rows = oneSheetRows });
            }

            if (outSheets.Count == 0) { report.Error = t(zM(), zm()); return report; }

            // SaveSheetFiles returns the paths it wrote. On an exception, Error is set and
            // SheetCount stays 0.
            try { report.Files.AddRange(CsvFiles.SaveSheetFiles(outSheets, outPath)); }
            catch (Exception ex) { report.Error = ex.Message; return report; }

            report.SheetCount = outSheets.Count;
            return report;
        }

        /// <summary>
        /// Places each source cell at the target index of its header. Cells whose header is absent
        /// from colIndex, and cells past wsHeader.Count, are dropped; positions with no source cell
        /// are set to p(). Example: wsHeader [Qty, Id], colIndex {Id:0, Qty:1} and row ["5","7"]
        /// give ["7","5"].
        /// </summary>
        static string[] NormalizeCopy(string[] row, List<string> wsHeader, Dictionary<string, int> colIndex, int targetW)
        {
            var res = new string[targetW];
            for (int i = 0; i < targetW; i++) res[i] = p();
            for (int i = 0; i < wsHeader.Count; i++)
            {
                int idx;
                if (!colIndex.TryGetValue(wsHeader[i], out idx)) continue;
                if (idx >= targetW) continue;
                res[idx] = (i < row.Length ? row[i] : null) ?? p();
            }
            return res;
        }

        /// <summary>
        /// Sheet names are matched ignoring case. Requested names that are not in the file are
        /// skipped without a message.
        /// </summary>
        public static Report ExtractSheets(string file, IList<string> sheetNames, string outPath, bool oneSheet, bool firstRowIsHeader)
        {
            var report = new Report();
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) { report.Error = t(zp(), zQ()); return report; }
            if (sheetNames == null || sheetNames.Count == 0) { report.Error = t(zq(), zR()); return report; }
            List<KeyValuePair<string, List<string[]>>> all;
            try { all = CsvFiles.GetSheetsWithRows(file); } catch (Exception ex) { report.Error = ex.Message; return report; }
            var sel = new HashSet<string>(sheetNames, StringComparer.OrdinalIgnoreCase);
            var outSheets = new List<SpreadsheetFile.Sheet>(); var unameStep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (oneSheet)
            {
                var header = new List<string>(); var colIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var oneRows = new List<string[]>(); var oneSrc = new List<string>();
                foreach (var ws in all)
                {
                    if (!sel.Contains(ws.Key) || ws.Value.Count == 0) continue;
                    var wsH = ResolveHeader(ws.Value, firstRowIsHeader);
                    foreach (var h in wsH) AddHeaderUnique(header, colIndex, h);
                    var data = firstRowIsHeader ? ws.Value.Skip(1).ToList() : ws.Value;
                    // Here the source label is only the sheet key, because every row comes from
                    // one file.
                    foreach (var r in data) { oneRows.Add(NormalizeCopy(r, wsH, colIndex, header.Count)); oneSrc.Add(ws.Key); }
                    report.Lines.Add(zI() + ws.Key + t(Cu() + FormatCount(data.Count) + zj(), Cu() + FormatCount(data.Count) + zK()));
                }
                if (oneRows.Count == 0) { report.Error = t(zr(), zS()); return report; }
                // Same widening pass as in MergeFiles: the header is fixed, then one source column
                // is appended after all rows are gathered.
                int baseW = header.Count; header.Add(t(zs(), zT()));
                for (int i = 0; i < oneRows.Count; i++)
                {
                    var ext = new string[header.Count]; Array.Copy(oneRows[i], ext, Math.Min(oneRows[i].Length, baseW));
                    // Fills null gaps, writes the sheet key into the last cell and replaces the
                    // row with the widened copy.
                    for (int j = 0; j < baseW; j++) if (ext[j] == null) ext[j] = p(); ext[baseW] = oneSrc[i]; oneRows[i] = ext;
                }
                report.RowCount = oneRows.Count;
                outSheets.Add(new SpreadsheetFile.Sheet { Name = t(zt(), zU()), Headers = header, Rows = oneRows });
            }
            else
            {
                foreach (var ws in all)
                {
                    if (!sel.Contains(ws.Key) || ws.Value.Count == 0) continue;
                    // This branch takes row 0 as the header and the remaining rows as data,
                    // without consulting firstRowIsHeader.
                    var rows2 = ws.Value.Skip(1).Select(r2 => (string[])r2.Clone()).ToList();
                    outSheets.Add(new SpreadsheetFile.Sheet { Name = UniqueSheetName(ws.Key, unameStep), Headers = ws.Value[0].ToList(), Rows = rows2 });
                    report.RowCount += rows2.Count; report.Lines.Add(zI() + ws.Key + t(Cu() + FormatCount(rows2.Count) + zj(), Cu() + FormatCount(rows2.Count) + zK()));
                }
            }
            // None of the requested sheets exist or hold rows.
            if (outSheets.Count == 0) { report.Error = t(zr(), zS()); return report; }
            try { report.Files.AddRange(CsvFiles.SaveSheetFiles(outSheets, outPath)); } catch (Exception ex) { report.Error = ex.Message; return report; }
            report.SheetCount = outSheets.Count;
            return report;
        }

        static int RemoveDuplicateRows(List<string[]> rows, int keyColumn)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var res = new List<string[]>(rows.Count);
            int removed = 0;
            foreach (var r in rows)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < r.Length; i++)
                {
                    if (i == keyColumn) continue;
                    sb.Append((r[i] ?? p())).Append('\u0001');
                }
                var key = sb.ToString();
                if (seen.Add(key)) res.Add(r); else removed++;
            }
            if (removed > 0) { rows.Clear(); rows.AddRange(res); }
            return removed;
        }

        /// <summary>
        /// Sütuna görə bölmə ("split by column") / split one sheet by values of keyColumn.
        /// toFiles=true — hər dəyər ayrı fayla. toFiles=false — hər dəyər ayrı vərəqdə.
        /// </summary>
        public static Report SplitByColumn(string file, string sheetName, int keyColumn, bool firstRowIsHeader, bool toFiles, string outPathOrDir, string fileExt)
        {
            var report = new Report();
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) { report.Error = t(zp(), zQ()); return report; }
            // A missing extension falls back to the value from zu().
            if (string.IsNullOrEmpty(fileExt)) fileExt = zu();
            List<KeyValuePair<string, List<string[]>>> sheets;
            try { sheets = CsvFiles.GetSheetsWithRows(file); }
            catch (Exception ex) { report.Error = ex.Message; return report; }

            // An empty sheetName selects the first sheet. When nothing matches, FirstOrDefault
            // returns a default pair whose Value is null, and the check below catches that case.
            var sheet = string.IsNullOrEmpty(sheetName)
                ? sheets.FirstOrDefault()
                : sheets.FirstOrDefault(s => string.Equals(s.Key, sheetName, StringComparison.OrdinalIgnoreCase));
            if (sheet.Value == null || sheet.Value.Count == 0) { report.Error = t(zV(), zv()); return report; }
            var rows = sheet.Value;
            // Both the header-row and generated-letter layouts are used as they are, without
            // blank-name replacement.
            var header = firstRowIsHeader ? rows[0].ToList() : MaxColHeader(rows);
            var data = firstRowIsHeader ? rows.Skip(1).ToList() : rows;
            if (data.Count == 0) { report.Error = t(zW(), zw()); return report; }

            var keyOrder = new List<string>();
            var groups = new Dictionary<string, List<string[]>>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in data)
            {
                // keyColumn must be non-negative, because it is used as an index whenever it is
                // below r.Length. Rows too short for keyColumn get a blank key, and keys are
                // trimmed, so "North" and "north " join one group named by the first spelling.
                string key = keyColumn < r.Length ? (r[keyColumn] ?? p()).Trim() : p();
                if (key.Length == 0) key = t(zX(), zx());
                List<string[]> g;
                if (!groups.TryGetValue(key, out g)) { g = new List<string[]>(); groups[key] = g; keyOrder.Add(key); }
                g.Add(r);
            }
            // Splitting into fewer than two groups would only copy the sheet, so an error is
            // reported and nothing is written.
            if (keyOrder.Count <= 1) { report.Error = t(zY() + keyOrder.FirstOrDefault(), zy() + keyOrder.FirstOrDefault()); return report; }

            if (toFiles)
            {
                string dir = outPathOrDir;
                string baseName = Path.GetFileNameWithoutExtension(file);
                foreach (var k in keyOrder)
                {
                    string outPath = Path.Combine(dir, baseName + dW() + SanitizeFileName(k) + fileExt);
                    var one = new List<SpreadsheetFile.Sheet> {
                        new SpreadsheetFile.Sheet { Name = UniqueSheetName(k, new HashSet<string>(StringComparer.OrdinalIgnoreCase)), Headers = header, Rows = groups[k] }
                    };
                    // A failed key is logged and the rest continue. Files already written stay
                    // listed in Files.
                    try { CsvFiles.SaveSheetFiles(one, outPath); report.Files.Add(outPath); report.RowCount += groups[k].Count; report.Lines.Add(zI() + k + t(Cu() + FormatCount(groups[k].Count) + zZ() + Path.GetFileName(outPath), Cu() + FormatCount(groups[k].Count) + zz() + Path.GetFileName(outPath))); }
                    catch (Exception ex) { report.Lines.Add(Cx() + k + Cu() + ex.Message); }
                }
                // Error is set only when no file at all was written.
                report.SheetCount = report.Files.Count;
                if (report.Files.Count == 0) report.Error = t(aAA(), aAa());
                return report;
            }

            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var outSheets = new List<SpreadsheetFile.Sheet>();
            // When the target has no spreadsheet extension, the original sheets are written first
            // and the group sheets follow. Sharing used keeps group names from clashing with the
            // original sheet names.
            if (!CsvFiles.HasSpreadsheetExtension(outPathOrDir))
                foreach (var ws in sheets)
                {
                    if (ws.Value.Count == 0) continue;
                    outSheets.Add(new SpreadsheetFile.Sheet { Name = UniqueSheetName(ws.Key, used),
                        Headers = ws.Value[0].ToList(), Rows = ws.Value.Skip(1).Select(r => (string[])r.Clone()).ToList() });
                }
            foreach (var k in keyOrder)
            {
                outSheets.Add(new SpreadsheetFile.Sheet { Name = UniqueSheetName(k, used), Headers = header, Rows = groups[k] });
                report.RowCount += groups[k].Count;
                report.Lines.Add(zI() + k + t(Cu() + FormatCount(groups[k].Count) + zj(), Cu() + FormatCount(groups[k].Count) + zK()));
            }
            try { report.Files.AddRange(CsvFiles.SaveSheetFiles(outSheets, outPathOrDir)); }
            catch (Exception ex) { report.Error = ex.Message; return report; }
            // Counts only the group sheets, not the original sheets copied before them.
            report.SheetCount = keyOrder.Count;
            return report;
        }

        /// <summary>
        /// Width is taken from the longest row, so ragged rows still get a name for every column.
        /// An empty list gives an empty header.
        /// </summary>
        static List<string> MaxColHeader(List<string[]> rows)
        {
            int n = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
            var res = new List<string>(n);
            for (int i = 0; i < n; i++) res.Add(SpreadsheetFile.ColumnLetters(i + 1));
            return res;
        }

        /// <summary>
        /// Returns the existing index for a repeat, otherwise appends. result and seen must be
        /// changed only through here to stay aligned.
        /// </summary>
        static int AddHeaderUnique(List<string> result, Dictionary<string, int> seen, string h)
        {
            int idx;
            if (seen.TryGetValue(h, out idx)) return idx;
            idx = result.Count; result.Add(h); seen[h] = idx; return idx;
        }

        /// <summary>
        /// Replaces the seven characters listed below with '_', trims the name and caps it at 31
        /// characters; a null or blank name becomes VM(). On a clash, HG() + n + bA() is appended
        /// with n starting at 2, and the base is cut so the total stays within 31. The chosen name
        /// is added to used.
        /// </summary>
        public static string UniqueSheetName(string raw, HashSet<string> used)
        {
            string baseName = raw ?? VM();
            foreach (char c in new[] { ':', '\\', '/', '?', '*', '[', ']' }) baseName = baseName.Replace(c, '_');
            baseName = baseName.Trim(); if (baseName.Length == 0) baseName = VM();
            if (baseName.Length > 31) baseName = baseName.Substring(0, 31);
            string name0 = baseName; int n = 2;
            while (used.Contains(baseName))
            {
                string suffix = HG() + (n++) + bA();
                int cut = Math.Min(name0.Length, 31 - suffix.Length);
                baseName = name0.Substring(0, cut) + suffix;
            }
            used.Add(baseName);
            return baseName;
        }

        internal static string SanitizeFileName(string s)
        {
            // Characters from Path.GetInvalidFileNameChars are replaced with '_'. A name that is
            // empty after trimming becomes BT().
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            s = s.Trim(); return s.Length == 0 ? BT() : s;
        }

        static string FormatCount(int n) => n.ToString(zJ());

        /// <summary>
        /// Messages built here pass two variants to QUANOVIO.Shared.Lang.T, and the string it
        /// returns is used.
        /// </summary>
        static string t(string he, string en) => QUANOVIO.Shared.Lang.T(he, en);
    }
}
