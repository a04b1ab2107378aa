/*
 * Round-trips a table of sheet data through a spreadsheet. Export writes localized headers, the
 * data rows with the sheet ID in the last column, and trailing note and hint rows. Import reads
 * .xlsx or UTF-8 CSV and maps headers back to internal column keys. It then compares each row with
 * the current table: rows with an ID yield per-column ExcelChangeItems where the text differs, and
 * rows without an ID but with a sheet number yield NewSheetFromExcel entries. Titleblock and
 * viewport columns are read-only on both sides, and the locked suffix added on export is stripped
 * on import so headers match again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using App.Failures;
using QUANOVIO.Shared;

namespace QUANOVIO.SheetEdit.Helpers
{
    /// <summary>
    /// 시트 정보 Excel 내보내기/가져오기
    /// </summary>
    public static class ExcelHelper
    {
        /// <summary>
        /// Header text of the sheet ID column, which export places last and import locates by exact
        /// match after suffix stripping; a file without it fails import.
        /// </summary>
        private const string ColSheetId = "[ID]";
        /// <summary>
        /// Marker text: import skips any row whose sheet number cell starts with it.
        /// </summary>
        private const string ColNewSheet = "▼신규추가";

        /// <summary>
        /// Writes every table column except the sheet ID, then the ID, so the ID always lands in
        /// the last column. If readOnlyColumns is passed, the caller's set gains the titleblock and
        /// viewport keys.
        /// </summary>
        public static void ExportToExcel(DataTable table, string filePath, HashSet<string> readOnlyColumns = null)
        {
            var dataRows = new List<string[]>();
            readOnlyColumns = readOnlyColumns ?? new HashSet<string>();
            readOnlyColumns.Add(ParameterConstants.ColTitleblockType);
            readOnlyColumns.Add(ParameterConstants.ColViewports);

            var cols = table.Columns.Cast<DataColumn>()
                .Where(c => c.ColumnName != ParameterConstants.ColSheetId).ToList();
            var map = new Dictionary<string, string> {
                [ParameterConstants.ColTitleblockType] = Lang.T("타이틀블록", "Titleblock"),
                [ParameterConstants.ColViewports] = Lang.T("배치된 뷰", "Placed Views"),
                [ParameterConstants.ColSheetNumber] = Lang.T("시트 번호", "Sheet Number"),
                [ParameterConstants.ColSheetName] = Lang.T("시트 이름", "Sheet Name"),
            };

            // Known keys get localized labels and other columns keep their names as parameter
            // names; read-only ones get a locked suffix that import strips again, e.g. a read-only
            // column Level becomes "Level (locked)" in English.
            var row1 = cols.Select(c => {
                string str = map.TryGetValue(c.ColumnName, out string mapped) ? mapped : c.ColumnName;
                if (readOnlyColumns.Contains(c.ColumnName)) str += Lang.T(" (수정불가)", " (locked)");
                return str;
            }).ToList();
            row1.Add(ColSheetId);

            foreach (DataRow row in table.Rows)
            {
                // Null cells become empty strings, and the ID value is appended after the visible
                // columns to match the header order.
                var data = cols.Select(c => row[c.ColumnName]?.ToString() ?? "");
                var block = data.Concat(new[] { row[ParameterConstants.ColSheetId]?.ToString() ?? "" }).ToArray();
                dataRows.Add(block);
            }

            // The blank separator row has neither ID nor sheet number, so import skips it.
            dataRows.Add(new string[0]);
            dataRows.Add(new[] {
                Lang.T("* 시트 번호가 비어있는 행을 추가하면 시트 생성 (시트 이름·타이틀블록도 함께 입력)", "* In ▼신규추가 rows: blank Sheet Number = create new sheet (name/titleblock too)"),
                Lang.T("* 시트 번호가 채워진 행을 Excel에서 삭제하면 해당 행(시트) 삭제", "* Deleting a row with a Sheet Number from Excel deletes that sheet")
            });
            var instRow = new List<string>();
            foreach (var col in cols)
            {
                string colName = col.ColumnName;
                if (colName == ParameterConstants.ColTitleblockType) instRow.Add(Lang.T("시트별 서로 다른 타이틀블록으로 변경 가능", "Can change titleblock per sheet"));
                else if (colName == ParameterConstants.ColSheetNumber) instRow.Add(Lang.T("시트 번호 수정", "Edit sheet number"));
                else if (colName == ParameterConstants.ColSheetName) instRow.Add(Lang.T("시트 이름 수정", "Edit sheet name"));
                else instRow.Add("");
            }
            // Empty cell under the ID column keeps the hint row as wide as the header.
            instRow.Add("");
            dataRows.Add(instRow.ToArray());

            // The worksheet name is fixed text and does not follow the language setting.
            SpreadsheetFile.Save(new[] { new SpreadsheetFile.Sheet {
                Name = "시트 정보",
                Headers = row1,
                Rows = dataRows
            }}, filePath);
        }

        /// <summary>
        /// Splits one CSV line on commas outside double quotes; a doubled quote inside quotes
        /// yields one literal quote. Example: a,"b,""c""" gives a and b,"c". An empty line gives
        /// one empty field.
        /// </summary>
        private static List<string> ParseCsvLine(string d)
        {
            var fields = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < d.Length; i++)
            {
                char c = d[i];
                if (inQuotes) {
                    if (c == '"') {
                        if (i + 1 < d.Length && d[i + 1] == '"') { sb.Append('"'); i++; }
                        else inQuotes = false;
                    }
                    else sb.Append(c);
                }
                else if (c == '"') inQuotes = true;
                else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            // Adds the last field, which has no trailing comma; a trailing comma therefore yields
            // a final empty field.
            fields.Add(sb.ToString());
            return fields;
        }

        /// <summary>
        /// Compares a file with currentTable and returns edits to existing sheets plus new-sheet
        /// requests; failures come back in Error with empty lists. As in export, a passed
        /// readOnlyColumns set gains the titleblock and viewport keys.
        /// </summary>
        public static ExcelImportResult ImportFromExcel(string filePath, DataTable currentTable, HashSet<string> readOnlyColumns = null)
        {
            var result = new ExcelImportResult();
            readOnlyColumns = readOnlyColumns ?? new HashSet<string>();
            readOnlyColumns.Add(ParameterConstants.ColTitleblockType);
            readOnlyColumns.Add(ParameterConstants.ColViewports);

            List<List<string>> allRows;
            try
            {
                // An .xlsx goes through SpreadsheetFile, and anything else is read as UTF-8 CSV,
                // one record per line. Any exception while reading ends the import with its
                // message in Error.
                if (QUANOVIO.SchedulePlus.ExcelHelper.IsXlsx(filePath))
                    allRows = SpreadsheetFile.ReadSheet(filePath, null).Select(r => r.ToList()).ToList();
                else allRows = File.ReadAllLines(filePath, System.Text.Encoding.UTF8).Select(ParseCsvLine).ToList();
            }
            catch (Exception ex) { result.Error = Lang.T("Excel 파일 읽기 오류: ", "Excel read error: ") + ex.Message; return result; }

            // At least a header and one more row are needed.
            if (allRows.Count < 2) { result.Error = Lang.T("데이터가 없습니다.", "No data found."); return result; }
            
            // Removes both language forms of the locked suffix so labels match colMap keys and
            // read-only names.
            var headerRow = allRows[0].Select(h => (h ?? "").Replace(" (수정불가)", "").Replace(" (locked)", "").Trim()).ToList();
            int rowIdIdx = headerRow.IndexOf(ColSheetId);
            if (rowIdIdx < 0) { result.Error = Lang.T("필수 열을 찾을 수 없습니다. " + ColSheetId, "Required column not found. " + ColSheetId); return result; }

            // Accepts both Korean and English labels, so a file exported under either language
            // setting maps back to the same internal keys.
            var colMap = new Dictionary<string, string> {
                ["시트 번호"] = ParameterConstants.ColSheetNumber,
                ["Sheet Number"] = ParameterConstants.ColSheetNumber,
                ["시트 이름"] = ParameterConstants.ColSheetName,
                ["Sheet Name"] = ParameterConstants.ColSheetName,
                ["타이틀블록"] = ParameterConstants.ColTitleblockType,
                ["Titleblock"] = ParameterConstants.ColTitleblockType,
                ["배치된 뷰"] = ParameterConstants.ColViewports,
                ["Placed Views"] = ParameterConstants.ColViewports
            };
            var paramCols = new Dictionary<int, string>();
            int titleblockIdx = -1, sheetNumIdx = -1, sheetNameIdx = -1;

            // Maps column index to key. The titleblock index is kept only for new sheets and never
            // enters paramCols, viewports are dropped, and unknown headers count as parameter
            // names unless read-only. Example: Sheet Number, Sheet Name, Titleblock, Level, [ID]
            // give paramCols {0, 1, 3} and titleblockIdx 2.
            for (int i = 0; i < headerRow.Count; i++) {
                if (i == rowIdIdx) continue;
                string h = headerRow[i]; if (string.IsNullOrEmpty(h) || h == ColSheetId) continue;
                if (colMap.TryGetValue(h, out string mapped)) {
                    if (mapped == ParameterConstants.ColViewports) continue;
                    if (mapped == ParameterConstants.ColTitleblockType) { titleblockIdx = i; continue; }
                    if (mapped == ParameterConstants.ColSheetNumber) sheetNumIdx = i;
                    if (mapped == ParameterConstants.ColSheetName) sheetNameIdx = i;
                    paramCols[i] = mapped;
                }
                else if (!readOnlyColumns.Contains(h)) paramCols[i] = h;
            }

            // Indexes current rows by ID text; empty IDs are skipped, and a repeated ID keeps its
            // last row.
            var existingById = new Dictionary<string, DataRow>();
            if (currentTable != null) {
                foreach (DataRow row in currentTable.Rows) { 
                    string id = row[ParameterConstants.ColSheetId]?.ToString(); 
                    if (!string.IsNullOrEmpty(id)) existingById[id] = row; 
                }
            }

            result.Changes = new List<ExcelChangeItem>();
            result.NewSheets = new List<NewSheetFromExcel>();
            // Row 0 is the header, so data starts at 1.
            for (int i = 1; i < allRows.Count; i++)
            {
                var row = allRows[i].Select(x => x ?? "").ToList();
                // Skips rows whose cells hold only commas and whitespace.
                if (string.Join(",", row).Replace(",", "").Trim().Length == 0) continue;

                while(row.Count <= Math.Max(rowIdIdx, headerRow.Count -1)) row.Add("");
                var rid = rowIdIdx < row.Count ? row[rowIdIdx] : "";
                
                string sheetNum = sheetNumIdx >= 0 && sheetNumIdx < row.Count ? row[sheetNumIdx] : "";
                // Rows with neither ID nor sheet number, such as the export's blank separator,
                // carry no work.
                if (string.IsNullOrWhiteSpace(rid) && string.IsNullOrWhiteSpace(sheetNum)) continue;
                // Skips marker rows, repeated headers, rows starting with "#", and the notes and hint
                // rows that the export writes, in either language.
                if (sheetNum.StartsWith(ColNewSheet) || sheetNum.StartsWith(ColSheetId) || sheetNum.StartsWith("#") || rid == "* 시트 번호가 비어있는 행을 추가하면 시트 생성 (시트 이름·타이틀블록도 함께 입력)" || sheetNum == "* 시트 번호가 비어있는 행을 추가하면 시트 생성 (시트 이름·타이틀블록도 함께 입력)" || sheetNum == "* In ▼신규추가 rows: blank Sheet Number = create new sheet (name/titleblock too)" || sheetNum == "시트 번호 수정" || sheetNum == "Edit sheet number" || string.Join(",", row).Contains("수정 불가") || string.Join(",", row).Contains("Read only")) continue;

                // No ID but a sheet number means a new sheet. Sheet number and name go to their
                // own fields, every other paramCols entry goes to ExtraParams, and the titleblock
                // cell goes only to TitleblockName.
                if (string.IsNullOrEmpty(rid))
                {
                    if (!string.IsNullOrWhiteSpace(sheetNum))
                    {
                        var ns = new NewSheetFromExcel {
                            SheetNumber = sheetNum,
                            SheetName = sheetNameIdx >= 0 && sheetNameIdx < row.Count ? row[sheetNameIdx] : "",
                            TitleblockName = titleblockIdx >= 0 && titleblockIdx < row.Count ? row[titleblockIdx] : "",
                            ExtraParams = new Dictionary<string, string>()
                        };
                        foreach (var pc in paramCols)
                        {
                            if (pc.Value == ParameterConstants.ColSheetNumber || pc.Value == ParameterConstants.ColSheetName) continue;
                            ns.ExtraParams[pc.Value] = pc.Key < row.Count ? row[pc.Key] : "";
                        }
                        result.NewSheets.Add(ns);
                    }
                    continue;
                }

                // For a row with an ID, each editable cell is compared as text with the current
                // value. An ID absent from currentTable, or a column the table lacks, counts as
                // empty. Example: current A-101 and cell A-102 give a change from A-101 to A-102;
                // equal text gives none.
                foreach (var pc in paramCols)
                {
                    string excelVal = pc.Key < row.Count ? row[pc.Key] : "";
                    string currentVal = "";
                    string sheetIdStr = rid;
                    if (existingById.TryGetValue(rid, out DataRow matchRow)) {
                        if (currentTable.Columns.Contains(pc.Value)) currentVal = matchRow[pc.Value]?.ToString() ?? "";
                    }
                    if (excelVal != currentVal) {
                        result.Changes.Add(new ExcelChangeItem { SheetIdStr = sheetIdStr, ColumnKey = pc.Value, OldValue = currentVal, NewValue = excelVal });
                    }
                }
            }
            // Changes and NewSheets may both be empty with no Error, which HasAnyWork reports as
            // false.
            return result;
        }
    }
}
