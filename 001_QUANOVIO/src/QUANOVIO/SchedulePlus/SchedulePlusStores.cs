using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Failures;
using QUANOVIO.SchedulePlus;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>One source offered for a batch: its name, its label in the list, its categories and fields.</summary>
    public class GroupBucket
    {
        public string Header { get; set; }
        public string Label { get; set; }
        public List<string> IncludedNames { get; set; } = new List<string>();
        public List<string> ExcludedNames { get; set; } = new List<string>();
        public List<string> CategoryNames => IncludedNames;
    }

    /// <summary>
    /// Excel and CSV tables for the schedule windows: the first row holds the headers. Writes go
    /// through SpreadsheetFile; a path that is not .xlsx is read as comma-separated text.
    /// </summary>
    public static class ExcelHelper
    {
        public static bool IsXlsx(string path)
        {
            return !string.IsNullOrEmpty(path) && string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase);
        }

        public static void Export(DataTable table, string path)
        {
            SpreadsheetFile.Save(new List<SpreadsheetFile.Sheet> { ToSheet(table.TableName, table) }, path);
        }

        public static void ExportSheets(IList<KeyValuePair<string, DataTable>> sheets, string path)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            SpreadsheetFile.Save(sheets.Select(pair => ToSheet(QUANOVIO.ExcelPlus.ExcelPlusService.UniqueSheetName(pair.Key, used), pair.Value)).ToList(), path);
        }

        public static DataTable ImportXlsx(string path, string sheetName)
        {
            return ToTable(SpreadsheetFile.ReadSheet(path, sheetName));
        }

        public static DataTable Import(string path)
        {
            if (IsXlsx(path)) return ImportXlsx(path, null);
            return ToTable(QUANOVIO.ExcelPlus.CsvFiles.ReadCsv(path));
        }

        private static SpreadsheetFile.Sheet ToSheet(string name, DataTable table)
        {
            var columns = table.Columns.Cast<DataColumn>().ToList();
            var numeric = new HashSet<int>();
            for (int i = 0; i < columns.Count; i++)
            {
                Type t = columns[i].DataType;
                if (t == typeof(double) || t == typeof(float) || t == typeof(decimal) || t == typeof(int) || t == typeof(long) || t == typeof(short))
                    numeric.Add(i);
            }
            return new SpreadsheetFile.Sheet
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Sheet1" : name,
                Headers = columns.Select(c => c.ColumnName).ToList(),
                Rows = table.Rows.Cast<DataRow>().Select(r => columns.Select(c => ToText(r[c])).ToArray()).ToList(),
                NumericColumns = numeric
            };
        }

        private static string ToText(object value)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>The first row names the columns; blank or repeated names get a numbered one.</summary>
        private static DataTable ToTable(List<string[]> rows)
        {
            var table = new DataTable();
            if (rows == null || rows.Count == 0) return table;
            string[] header = rows[0];
            for (int i = 0; i < header.Length; i++)
            {
                string name = string.IsNullOrWhiteSpace(header[i]) ? "Column" + (i + 1) : header[i].Trim();
                string unique = name;
                for (int n = 2; table.Columns.Contains(unique); n++) unique = name + " (" + n + ")";
                table.Columns.Add(unique, typeof(string));
            }
            foreach (string[] cells in rows.Skip(1))
            {
                while (cells.Length > table.Columns.Count) table.Columns.Add("Column" + (table.Columns.Count + 1), typeof(string));
                DataRow row = table.NewRow();
                for (int i = 0; i < cells.Length; i++) row[i] = cells[i] ?? string.Empty;
                table.Rows.Add(row);
            }
            return table;
        }
    }

    /// <summary>Posts schedule rows to Revit: their committed edits are written, then their elements selected.</summary>
    internal static class SpRowScheduleRows
    {
        /// <summary>
        /// Each pair is (link instance id, element id); -1 marks a host element. The writer, set up by
        /// the window as Apply sets it, writes the edits first; null writes nothing. Linked rows are
        /// selected through their link instance. onDone gets the number of elements selected.
        /// </summary>
        public static void AppendFromRows(UIApplication app, List<KeyValuePair<long, long>> rows, Action<int> onDone, ApplyToRevitHandler writer = null)
        {
            // The writer runs first: it checks the document itself and ends the pending apply either way.
            writer?.Execute(app);
            UIDocument uidoc = app?.ActiveUIDocument;
            if (uidoc == null) { onDone?.Invoke(0); return; }
            Document doc = uidoc.Document;
            var ids = new List<ElementId>();
            foreach (var pair in rows)
            {
                var id = new ElementId(pair.Key < 0 ? pair.Value : pair.Key);
                if (doc.GetElement(id) != null && !ids.Contains(id)) ids.Add(id);
            }
            uidoc.Selection.SetElementIds(ids);
            onDone?.Invoke(ids.Count);
        }
    }

    public partial class SchedulePlusWindow
    {
        /// <summary>True for a cell whose row lists the column among its failed cells.</summary>
        private sealed class DuplicateCellConverter : IValueConverter
        {
            public static readonly DuplicateCellConverter Instance = new DuplicateCellConverter();

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                DataRow row = (value as DataRowView)?.Row ?? value as DataRow;
                return row != null && parameter is string column && RowValueSets.TryGetValue(row, out var columns) && columns.Contains(column);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}

namespace App.Failures
{
    /// <summary>
    /// A profile file: one ScheduleConfig per line, as ScheduleConfig.ToJson writes it, inside the
    /// array brackets. Lines that are not an object count as invalid; a repeated name keeps the
    /// first profile.
    /// </summary>
    internal static class ScheduleConfigSerializer
    {
        public static string Serialize(List<QUANOVIO.SchedulePlus.ScheduleConfig> configs)
        {
            return Resources.Strings.r() + "\n"
                + string.Join(Resources.Strings.T() + "\n", (configs ?? new List<QUANOVIO.SchedulePlus.ScheduleConfig>()).Where(c => c != null).Select(c => c.ToJson()))
                + "\n" + Resources.Strings.S();
        }

        public static List<QUANOVIO.SchedulePlus.ScheduleConfig> Parse(string text)
        {
            return ParseCounted(text, out _, out _);
        }

        public static List<QUANOVIO.SchedulePlus.ScheduleConfig> ParseCounted(string text, out int invalidLines, out int duplicates)
        {
            invalidLines = 0;
            duplicates = 0;
            var result = new List<QUANOVIO.SchedulePlus.ScheduleConfig>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in (text ?? string.Empty).Split('\n'))
            {
                string line = raw.Trim();
                if (line.EndsWith(Resources.Strings.T())) line = line.Substring(0, line.Length - Resources.Strings.T().Length).TrimEnd();
                if (line.Length == 0 || line == Resources.Strings.r() || line == Resources.Strings.S()) continue;
                if (!line.StartsWith(Resources.Strings.amZ())) { invalidLines++; continue; }
                QUANOVIO.SchedulePlus.ScheduleConfig config = QUANOVIO.SchedulePlus.ScheduleConfig.FromJson(line);
                if (!string.IsNullOrWhiteSpace(config.Name) && !names.Add(config.Name)) { duplicates++; continue; }
                result.Add(config);
            }
            return result;
        }
    }
}
