using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Failures;

namespace QUANOVIO.ExcelPlus
{
    /// <summary>
    /// Reads and writes the tables Excel Plus works on, whether a workbook (.xlsx) or a CSV file. A
    /// CSV file reads as one sheet named after the file.
    /// </summary>
    internal static class CsvFiles
    {
        public static bool HasSpreadsheetExtension(string path) =>
            string.Equals(Path.GetExtension(path ?? ""), ".xlsx", StringComparison.OrdinalIgnoreCase);

        public static bool HasTabularExtension(string path) =>
            HasSpreadsheetExtension(path) || string.Equals(Path.GetExtension(path ?? ""), ".csv", StringComparison.OrdinalIgnoreCase);

        public static List<KeyValuePair<string, List<string[]>>> GetSheetsWithRows(string path)
        {
            if (HasSpreadsheetExtension(path)) return SpreadsheetFile.ReadWorkbook(path);
            return new List<KeyValuePair<string, List<string[]>>> { new KeyValuePair<string, List<string[]>>(Path.GetFileNameWithoutExtension(path), ReadCsv(path)) };
        }

        public static List<string> GetSheetNames(string path) =>
            HasSpreadsheetExtension(path) ? SpreadsheetFile.ReadSheetNames(path) : new List<string> { Path.GetFileNameWithoutExtension(path) };

        /// <summary>An empty sheet name reads the first sheet.</summary>
        public static List<string[]> ReadRecords(string path, string sheetName) =>
            HasSpreadsheetExtension(path) ? SpreadsheetFile.ReadSheet(path, sheetName) : ReadCsv(path);

        /// <summary>
        /// An .xlsx path gets one workbook holding every sheet. Any other path gets CSV: the path
        /// itself for a single sheet, else one file per sheet beside it, named path + "_" + sheet.
        /// Returns the files written.
        /// </summary>
        public static List<string> SaveSheetFiles(List<SpreadsheetFile.Sheet> sheets, string path)
        {
            if (HasSpreadsheetExtension(path))
            {
                SpreadsheetFile.Save(sheets, path);
                return new List<string> { path };
            }
            var files = new List<string>();
            foreach (var sheet in sheets)
            {
                string file = sheets.Count == 1 ? path : Path.Combine(Path.GetDirectoryName(path) ?? "",
                    Path.GetFileNameWithoutExtension(path) + "_" + ExcelPlusService.SanitizeFileName(sheet.Name) + ".csv");
                var sb = new StringBuilder();
                foreach (var row in new[] { sheet.Headers?.ToArray() ?? new string[0] }.Concat(sheet.Rows ?? new List<string[]>()))
                    sb.Append(string.Join(",", row.Select(Quote))).Append("\r\n");
                // The byte order mark lets Excel open the file as UTF-8.
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
                files.Add(file);
            }
            return files;
        }

        private static string Quote(string cell)
        {
            cell = cell ?? "";
            return cell.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? cell : "\"" + cell.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Fields split on commas outside quotes; a doubled quote inside quotes is one quote, and a
        /// quoted field may hold line breaks.
        /// </summary>
        internal static List<string[]> ReadCsv(string path)
        {
            string text = File.ReadAllText(path, Encoding.UTF8);
            var rows = new List<string[]>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') cell.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    rows.Add(row.ToArray()); row.Clear();
                }
                else cell.Append(c);
            }
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row.ToArray()); }
            return rows;
        }
    }
}
