using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using App.Failures;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// CSV export for the Divide results: one row per element with its original and result
    /// element ids, plus an optional conversion of the written CSV to an .xlsx workbook.
    /// </summary>
    public static class DivideCsvExport
    {
        // Depending on the Revit API version ElementId exposes Value (Int64) or IntegerValue (Int32).
        // Read it by reflection so this one source tree compiles against both APIs.
        private static readonly System.Reflection.PropertyInfo _longProp =
            typeof(ElementId).GetProperty("Value");
        /// <summary>
        /// ElementId exposes only one of these two properties, so the other resolves to null and
        /// ToLong picks whichever exists.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo _intProp =
            typeof(ElementId).GetProperty("IntegerValue");

        public static long ToLong(ElementId id)
        {
            // A null id maps to -1, as does an API with neither property.
            if (id == null) return -1;
            // Unboxing must name the exact boxed type: Value is boxed Int64 and IntegerValue boxed
            // Int32. That is why each property gets its own cast instead of one shared cast.
            if (_longProp != null) return (long)_longProp.GetValue(id);            // Int64
            if (_intProp != null) return (int)_intProp.GetValue(id);               // Int32
            return -1;
        }

        /// <summary>Prompt with a save dialog and write the rows as CSV.</summary>
        public static void Export(IEnumerable<DivideCsvRow> rows, string defaultName)
        {
            if (rows == null) return;
            var dlg = new SaveFileDialog
            {
                Title = Lang.T("Export Divide report", "匯出 Divide 報表"),
                Filter = Lang.T("CSV (Excel)|*.csv|All files|*.*", "CSV (Excel)|*.csv|所有檔案|*.*"),
                FileName = string.IsNullOrWhiteSpace(defaultName) ? "Divide_Counter_Report" : defaultName,
                DefaultExt = ".csv",
                // The overwrite confirmation is handled by Msg.ConfirmOverwrite below.
                OverwritePrompt = true
            };
            // Turn the dialog's own prompt off so the user is not asked twice about the same file.
            dlg.OverwritePrompt = false;
            if (!(dlg.ShowDialog() ?? false)) return;
            // A declined overwrite ends the export without writing anything.
            if (!Msg.ConfirmOverwrite(null, dlg.FileName)) return;

            try
            {
                // File.WriteAllText replaces any existing file at this path.
                File.WriteAllText(dlg.FileName, BuildCsv(rows), new UTF8Encoding(true)); // BOM for Excel
                Msg.Notify(Lang.T("CSV saved:\n", "CSV 已匯出:\n") + dlg.FileName, Lang.T("Export Divide report", "匯出 Divide 報表"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Msg.Notify(Lang.T("Export failed: ", "匯出失敗: ") + ex.Message, Lang.T("Export Divide report", "匯出 Divide 報表"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>Write the rows as CSV straight into a folder (no dialog); falls back to the
        /// desktop when the folder is missing. Returns the written path.</summary>
        public static string WriteToFolder(IEnumerable<DivideCsvRow> rows, string folder, string baseName)
        {
            if (rows == null) return null;
            // A blank or missing folder falls back to the desktop; CreateDirectory is then a no-op
            // for an existing folder.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                folder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Directory.CreateDirectory(folder);
            // The name is base_yyyyMMdd-HHmmss.csv. Two writes with the same base name in the same
            // second get the same path, and the second overwrites the first.
            string path = Path.Combine(folder,
                string.Format("{0}_{1:yyyyMMdd-HHmmss}.csv",
                    string.IsNullOrWhiteSpace(baseName) ? "Divide_Counter_Report" : baseName,
                    DateTime.Now));
            File.WriteAllText(path, BuildCsv(rows), new UTF8Encoding(true));
            return path;
        }

        /// <summary>Write the same Divide CSV straight to an exact path, overwriting any
        /// existing file, without prompting.</summary>
        public static void WriteToPath(IEnumerable<DivideCsvRow> rows, string fullPath)
        {
            if (rows == null || string.IsNullOrWhiteSpace(fullPath)) return;
            // For a bare file name GetDirectoryName gives "", so nothing is created and the file
            // lands relative to the current directory.
            string dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(fullPath, BuildCsv(rows), new UTF8Encoding(true));
        }

        private static string BuildCsv(IEnumerable<DivideCsvRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("Original Id,Result Id,Tool,Category,Type,Level,Length ({0}),Area ({1}),Verdict",
                ProjUnits.LenNumberSymbol, ProjUnits.AreaSymbol));
            foreach (var r in rows)
            {
                // Lengths are stored in mm and areas in m², then converted to Revit's internal
                // feet before project-unit formatting. For example, 1000 mm / 304.8 = 3.2808 ft
                // and 1 m² / 0.09290304 = 10.7639 sq ft. A null value leaves its cell empty.
                sb.AppendLine(string.Join(",",
                    r.OriginalId.ToString(),
                    r.ResultId.ToString(),
                    "",
                    Esc(r.Category),
                    Esc(r.TypeName),
                    Esc(r.Level),
                    r.LengthMm.HasValue ? Esc(ProjUnits.LenNumber(r.LengthMm.Value / 304.8)) : "",
                    r.AreaM2.HasValue ? Esc(ProjUnits.AreaNumber(r.AreaM2.Value / 0.09290304)) : "",
                    r.Divided ? "DIVIDED" : "NOT DIVIDED"));
            }
            return sb.ToString();
        }

        private static string Esc(string v)
        {
            // Null and empty both write an empty cell.
            if (string.IsNullOrEmpty(v)) return "";
            // Quote only when a comma, quote or line break would split the cell. Inner quotes are
            // doubled, so a"b,c becomes "a""b,c".
            if (v.Contains(",") || v.Contains("\"") || v.Contains("\n") || v.Contains("\r"))
                return "\"" + v.Replace("\"", "\"\"") + "\"";
            return v;
        }

        /// <summary>Convert a finished CSV report to an Excel .xlsx workbook (one Divide sheet).
        /// Returns the .xlsx path on success, or the original CSV path on any failure
        /// (so a caller can never break because the Excel step failed).</summary>
        public static string ToXlsx(string csvPath)
        {
            if (string.IsNullOrEmpty(csvPath) || !File.Exists(csvPath)) return csvPath;
            try
            {
                // ReadAllText consumes the BOM that the writers put in, so the first header cell
                // carries no stray mark.
                var rows = ParseCsv(File.ReadAllText(csvPath, Encoding.UTF8));
                // The first parsed row is the header, so GetRange below always has Count ≥ 1 to
                // work from.
                if (rows.Count == 0) return csvPath;

                int maxCols = 0;
                foreach (var r in rows) maxCols = Math.Max(maxCols, r.Length);
                var numericCols = new HashSet<int>();        // every column is marked numeric
                for (int i = 0; i < maxCols; i++) numericCols.Add(i);

                var sheet = new SpreadsheetFile.Sheet
                {
                    Name = "Divide_Counter_Report",
                    Headers = new List<string>(rows[0]),
                    Rows = rows.GetRange(1, rows.Count - 1),
                    NumericColumns = numericCols
                };
                string xlsx = Path.ChangeExtension(csvPath, ".xlsx");
                SpreadsheetFile.Save(new[] { sheet }, xlsx);
                // The CSV is removed only after the workbook saved. A failed delete leaves both
                // files and still returns the .xlsx path.
                try { File.Delete(csvPath); } catch { }
                return xlsx;
            }
            catch
            {
                return csvPath;        // never fail the caller
            }
        }

        /// <summary>RFC-4180 parse of the CSV this class writes: quoted fields may contain commas,
        /// doubled quotes ("") and newlines. Returns rows of cell strings; skips blank rows.</summary>
        private static List<string[]> ParseCsv(string text)
        {
            var rows = new List<string[]>();
            var row = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Inside quotes, commas, CR and LF are kept as data. Only a lone quote ends the
                // quoted section.
                if (quoted)
                {
                    if (c == '"')
                    {
                        // A doubled quote "" is one literal quote; the skip consumes the second
                        // quote.
                        if (i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; }
                        else quoted = false;
                    }
                    else cur.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(cur.ToString()); cur.Clear(); }
                else if (c == '\r') { }
                else if (c == '\n')
                {
                    row.Add(cur.ToString()); cur.Clear();
                    // A line giving one empty cell counts as blank and is dropped.
                    if (row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray());
                    row = new List<string>();
                }
                else cur.Append(c);
            }
            // Flush a final row that has no trailing newline. BuildCsv ends every row with one, so
            // this is empty for its own output.
            if (cur.Length > 0 || row.Count > 0) { row.Add(cur.ToString()); rows.Add(row.ToArray()); }
            return rows;
        }

        public static double FeetToMm(double feet) { return feet * 304.8; }
        public static double SqFtToSqM(double sqft) { return sqft * 0.09290304; }
    }
}
