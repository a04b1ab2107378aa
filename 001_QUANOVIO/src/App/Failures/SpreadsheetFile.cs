/*
 * Writes and reads spreadsheet workbooks stored as zipped SpreadsheetML packages. Save turns a
 * list of Sheet objects into a new archive: it writes fixed package parts, then one worksheet
 * entry per sheet. Sheet ids, relationship ids and entry names all come from the same 1-based
 * position, so they line up. The read side follows the package from its root relationships to the
 * workbook, then to each worksheet through the workbook relationships. It loads shared strings and
 * the style table once, so every sheet can resolve string indexes, date formats and decimal
 * places, and each worksheet is streamed row by row into jagged string arrays. Missing parts, or
 * parts whose XML fails to load, yield empty results rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Strings = Resources.Strings;

namespace App.Failures
{
    /// <summary>
    /// Holds no state. Each public method opens the file itself and disposes it before returning,
    /// so calls are independent of one another.
    /// </summary>
    internal static class SpreadsheetFile
    {
        private const string SpreadsheetNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string RelationshipsNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string PackageRelationshipsNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Shared by every entry writer. The false argument keeps a byte order mark out of each
        /// part.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// These limits bound the row and column numbers parsed while reading, and match the grid
        /// size of the format. Values outside them fall back to the next position instead of
        /// padding the output further.
        /// </summary>
        private const int MaxRowNumber = 1048576;
        private const int MaxColumnNumber = 16384;

        /// <summary>
        /// Plain data holder for one worksheet passed to Save. Name, Headers, Rows, NumericColumns
        /// and RowStyles may each be null, and WriteSheet and EscapeAttribute treat null as empty.
        /// </summary>
        internal sealed class Sheet
        {
            public string Name;
            /// <summary>
            /// When non-empty, these are written as row 1 and data rows start at row 2.
            /// </summary>
            public List<string> Headers;
            /// <summary>
            /// Each array is one row, and arrays may differ in length because only the cells a row
            /// actually has are written. The arrays themselves must be non-null, since WriteSheet
            /// reads row.Length.
            /// </summary>
            public List<string[]> Rows;
            /// <summary>
            /// Zero-based column indexes. Values in these columns are written as numbers when they
            /// parse as finite invariant-culture doubles, and as text otherwise.
            /// </summary>
            public HashSet<int> NumericColumns;
            /// <summary>
            /// Style index per data row, aligned with Rows and not counting the header. A missing
            /// entry or 0 means plain text, and a positive value is written as the style index of
            /// that row's non-numeric cells.
            /// </summary>
            public List<int> RowStyles;
        }

        public static void Save(System.Collections.Generic.IList<Sheet> sheets, string path)
        {
            // The check runs before the file is created, so an existing file at path is left
            // untouched when the input is rejected.
            if (sheets == null || sheets.Count == 0)
                throw new System.ArgumentException(Strings.aAB(), Strings.mJ());

            // FileMode.Create truncates any existing file, and FileShare.None keeps other readers
            // out until the archive is complete.
            using (System.IO.FileStream file = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Create))
            {
                // The fixed parts are written before the sheets. The counts passed here must match
                // the number of sheet entries written below, because all of these writers number
                // sheets 1 through sheets.Count.
                WriteEntry(archive, Strings.BCb(), (System.IO.TextWriter writer) => WriteContentTypes(writer, sheets.Count));
                WriteEntry(archive, Strings.BCC(), WriteRootRelationships);
                WriteEntry(archive, Strings.BCc(), (System.IO.TextWriter writer) => WriteWorkbook(writer, sheets));
                WriteEntry(archive, Strings.BCD(), (System.IO.TextWriter writer) => WriteWorkbookRelationships(writer, sheets.Count));
                WriteEntry(archive, Strings.BCd(), WriteStyles);
                // Entry names use the 1-based position, matching WriteWorkbook and
                // WriteWorkbookRelationships; for three sheets the entries are numbered 1, 2 and
                // 3.
                for (int i = 0; i < sheets.Count; i++)
                {
                    Sheet sheet = sheets[i];
                    WriteEntry(archive, Strings.BCE() + (i + 1).ToString() + Strings.aeI(), (System.IO.TextWriter writer) => WriteSheet(writer, sheet));
                }
            }
        }

        /// <summary>
        /// Creates one compressed entry and writes it through a UTF-8 writer. The using blocks
        /// dispose the writer, which flushes it, and the stream before returning. A create-mode
        /// ZipArchive needs this because only one entry can be open for writing at a time.
        /// </summary>
        private static void WriteEntry(System.IO.Compression.ZipArchive archive, string entryName, System.Action<System.IO.TextWriter> write)
        {
            System.IO.Compression.ZipArchiveEntry entry = archive.CreateEntry(entryName, System.IO.Compression.CompressionLevel.Optimal);
            using (System.IO.Stream stream = entry.Open())
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(stream, Utf8NoBom))
            {
                // Every part starts with the same fixed prefix before its own content.
                writer.Write(Strings.BCe());
                write(writer);
            }
        }

        /// <summary>
        /// Writes a fixed head, then one line per sheet numbered 1 to sheetCount, then a closing
        /// fragment. Every worksheet entry that Save writes needs its line here.
        /// </summary>
        private static void WriteContentTypes(System.IO.TextWriter writer, int sheetCount)
        {
            writer.Write(Strings.BCF());
            writer.Write(Strings.BCf());
            writer.Write(Strings.BCG());
            writer.Write(Strings.BCg());
            writer.Write(Strings.BCH());
            for (int i = 1; i <= sheetCount; i++)
                writer.Write(Strings.BCh() + i.ToString() + Strings.BCI());
            writer.Write(Strings.BCi());
        }

        /// <summary>
        /// The root relationships are fixed and do not depend on the sheets.
        /// </summary>
        private static void WriteRootRelationships(System.IO.TextWriter writer)
        {
            writer.Write(Strings.BCJ());
            writer.Write(Strings.BCj());
            writer.Write(Strings.BCK());
        }

        /// <summary>
        /// For each sheet, writes its escaped name with a sheet id and a relationship id both equal
        /// to its 1-based position. WriteWorkbookRelationships maps that id to the matching
        /// worksheet entry.
        /// </summary>
        private static void WriteWorkbook(System.IO.TextWriter writer, System.Collections.Generic.IList<Sheet> sheets)
        {
            writer.Write(Strings.BCk());
            for (int i = 0; i < sheets.Count; i++)
            {
                writer.Write(Strings.BCL() + EscapeAttribute(sheets[i].Name) +
                             Strings.BCl() + (i + 1).ToString() +
                             Strings.BCM() + (i + 1).ToString() + Strings.BCm());
            }
            writer.Write(Strings.BCN());
        }

        /// <summary>
        /// Writes one relationship per sheet, with id and target built from the same index, then
        /// one fixed relationship before the close. It opens with the same fragment as
        /// WriteRootRelationships.
        /// </summary>
        private static void WriteWorkbookRelationships(System.IO.TextWriter writer, int sheetCount)
        {
            writer.Write(Strings.BCJ());
            for (int i = 1; i <= sheetCount; i++)
                writer.Write(Strings.BCn() + i.ToString() + Strings.BCO() + i.ToString() + Strings.BCo());
            writer.Write(Strings.BCP());
            writer.Write(Strings.BCK());
        }

        /// <summary>
        /// Writes a fixed style table. Positive RowStyles values are written as indexes into this
        /// table, so their meaning depends on the order of its entries.
        /// </summary>
        private static void WriteStyles(System.IO.TextWriter writer)
        {
            writer.Write(Strings.BCp());
            writer.Write(Strings.BCQ());
            writer.Write(Strings.BCq());
            writer.Write(Strings.BCR());
            writer.Write(Strings.BCr());
            writer.Write(Strings.BCS());
            writer.Write(Strings.BCs());
            writer.Write(Strings.BCT());
            writer.Write(Strings.BCt());
            writer.Write(Strings.BCU());
            writer.Write(Strings.BCu());
            writer.Write(Strings.BCV());
            writer.Write(Strings.BCv());
            writer.Write(Strings.BCW());
            writer.Write(Strings.BCw());
            writer.Write(Strings.BCX());
        }

        /// <summary>
        /// Writes an opening fragment, then an extra fragment only when a header row exists, then
        /// the header row and each data row with explicit cell references. Row numbers count from 1
        /// and include the header.
        /// </summary>
        private static void WriteSheet(System.IO.TextWriter writer, Sheet sheet)
        {
            // A sheet with neither headers nor rows still produces a worksheet, just one with no
            // rows.
            System.Collections.Generic.List<string> headers = sheet.Headers ?? new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string[]> rows = sheet.Rows ?? new System.Collections.Generic.List<string[]>();

            writer.Write(Strings.BCx());
            if (headers.Count > 0)
                writer.Write(Strings.BCY());
            writer.Write(Strings.BCy());
            // With headers, data rows start at row 2; without them, at row 1.
            int rowNumber = 1;
            if (headers.Count > 0)
            {
                writer.Write(Strings.BCZ());
                for (int i = 0; i < headers.Count; i++)
                    WriteTextCell(writer, i + 1, rowNumber, headers[i], true);
                writer.Write(Strings.BCz());
                rowNumber++;
            }
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                string[] row = rows[rowIndex];
                // Rows beyond the end of RowStyles get style 0.
                int style = (sheet.RowStyles != null && rowIndex < sheet.RowStyles.Count) ? sheet.RowStyles[rowIndex] : 0;
                writer.Write(Strings.BcA() + rowNumber.ToString() + Strings.Bca());
                for (int column = 0; column < row.Length; column++)
                {
                    double number;
                    // A value becomes a numeric cell only if its column is listed, the value is
                    // non-empty, it parses as an invariant-culture double and the result is
                    // finite. For example, "1,5" fails to parse and stays text, while "1e3"
                    // becomes 1000. Numeric cells ignore the row style.
                    if (sheet.NumericColumns != null && sheet.NumericColumns.Contains(column) && !string.IsNullOrEmpty(row[column]) &&
                        double.TryParse(row[column], NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
                        !double.IsNaN(number) && !double.IsInfinity(number))
                        writer.Write(Strings.BcB() + ColumnLetters(column + 1) + rowNumber.ToString() + Strings.Bcb() + number.ToString(Strings.bZ(), (System.IFormatProvider)CultureInfo.InvariantCulture) + Strings.BcC());
                    else if (style > 0)
                        WriteStyledCell(writer, column + 1, rowNumber, row[column], style);
                    else
                        WriteTextCell(writer, column + 1, rowNumber, row[column], false);
                }
                // Closes the row with the same fragment used after the header row.
                writer.Write(Strings.BCz());
                rowNumber++;
            }
            writer.Write(Strings.Bcc());
        }

        /// <summary>
        /// Unlike WriteTextCell, an empty or null value still produces a cell element carrying the
        /// style index, so the style covers every cell in the row's array. Non-empty values are
        /// written as escaped text.
        /// </summary>
        private static void WriteStyledCell(System.IO.TextWriter writer, int column, int rowNumber, string value, int style)
        {
            if (string.IsNullOrEmpty(value))
            {
                writer.Write(Strings.BcB() + ColumnLetters(column) + rowNumber.ToString() + Strings.BcD() + style.ToString() + Strings.BCm());
                return;
            }
            writer.Write(Strings.BcB() + ColumnLetters(column) + rowNumber.ToString() + Strings.BcD() + style.ToString() + Strings.Bcd());
            WriteEscaped(writer, value);
            writer.Write(Strings.BcE());
        }

        /// <summary>
        /// Null or empty values write nothing, leaving the cell absent. The header flag only adds
        /// an extra fragment to the cell's opening tag before the text.
        /// </summary>
        private static void WriteTextCell(System.IO.TextWriter writer, int column, int rowNumber, string value, bool header)
        {
            if (string.IsNullOrEmpty(value))
                return;
            writer.Write(Strings.BcB() + ColumnLetters(column) + rowNumber.ToString() + Strings.aF());
            if (header)
                writer.Write(Strings.Bce());
            writer.Write(Strings.BcF());
            WriteEscaped(writer, value);
            writer.Write(Strings.BcE());
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26, building from the last
        /// letter. For 28: remainder 1 gives 'B', then (28-1)/26 = 1 gives remainder 0, 'A', so the
        /// result is "AB". 26 gives "Z" and 27 gives "AA". Zero or negative input skips the loop
        /// and returns a fixed fallback string.
        /// </summary>
        internal static string ColumnLetters(int column)
        {
            // Three letters cover every column up to the grid limit; the builder grows if more are
            // needed.
            StringBuilder letters = new StringBuilder(3);
            for (; column > 0; column = (column - 1) / 26)
            {
                int remainder = ((column - 1) % 26);
                letters.Insert(0, (char)(65 + remainder));
            }
            return letters.Length > 0 ? letters.ToString() : Strings.Bcf();
        }

        /// <summary>
        /// Escapes text for element content. &amp;, &lt; and &gt; become entities, and control
        /// characters below 0x20 other than tab, line feed and carriage return are dropped, as are
        /// U+FFFE and U+FFFF, which XML 1.0 does not allow. Quotes are left alone because this text
        /// never goes into an attribute.
        /// </summary>
        private static void WriteEscaped(System.IO.TextWriter writer, string text)
        {
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '&': writer.Write(Strings.BcG()); break;
                    case '<': writer.Write(Strings.Bcg()); break;
                    case '>': writer.Write(Strings.BcH()); break;
                    default:
                        if (ch < 0x20 && ch != '\t' && ch != '\n' && ch != '\r')
                            break;
                        if (ch < 0xFFFE)
                            writer.Write(ch);
                        break;
                }
            }
        }

        /// <summary>
        /// Escapes text for a quoted attribute value, so both quote characters are escaped too.
        /// Unlike WriteEscaped, it drops every character below 0x20, tab and newlines included, so
        /// "A\tB" becomes "AB". Null or empty input gives an empty string.
        /// </summary>
        private static string EscapeAttribute(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            StringBuilder result = new StringBuilder(text.Length + 8);
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '&':  result.Append(Strings.BcG()); break;
                    case '<':  result.Append(Strings.Bcg()); break;
                    case '>':  result.Append(Strings.BcH()); break;
                    case '"':  result.Append(Strings.Bch()); break;
                    case '\'': result.Append(Strings.BcI()); break;
                    default:
                        if (ch >= 0x20)
                            result.Append(ch);
                        break;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns sheet names in workbook order without reading any worksheet data. If the
        /// workbook part is missing or unparsable, the list is empty.
        /// </summary>
        public static System.Collections.Generic.List<string> ReadSheetNames(string path)
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            using (System.IO.FileStream file = System.IO.File.OpenRead(path))
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Read))
                foreach (System.Collections.Generic.KeyValuePair<string, string> sheet in ReadSheetList(archive, out _))
                    names.Add(sheet.Key);
            return names;
        }

        /// <summary>
        /// Reads every sheet into (name, rows) pairs in workbook order. Shared strings, date styles
        /// and decimal styles are loaded once and passed to each ReadRows call.
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string[]>>> ReadWorkbook(string path)
        {
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string[]>>> result =
                new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string[]>>>();
            using (System.IO.FileStream file = System.IO.File.OpenRead(path))
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Read))
            {
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> sheets = ReadSheetList(archive, out string workbookPath);
                if (sheets.Count == 0)
                    return result;
                // The workbook's relationships entry path is built from the workbook's directory
                // and file name. Relative targets inside it resolve against that same directory.
                string baseDirectory = GetDirectory(workbookPath);
                System.Collections.Generic.Dictionary<string, string> relationships = ReadRelationships(archive, baseDirectory + Strings.Bci() + GetFileName(workbookPath) + Strings.BcJ(), baseDirectory);
                System.Collections.Generic.List<string> sharedStrings = ReadSharedStrings(archive, relationships);
                bool[] dateStyles = ReadDateStyles(archive, relationships);
                int[] decimalStyles = ReadDecimalStyles(archive, relationships);
                foreach (System.Collections.Generic.KeyValuePair<string, string> sheet in sheets)
                {
                    // A sheet whose relationship id has no target, or whose target entry is
                    // absent, is skipped. The result can therefore hold fewer sheets than
                    // ReadSheetNames reports.
                    if (relationships.TryGetValue(sheet.Value, out string sheetPath))
                    {
                        System.IO.Compression.ZipArchiveEntry entry = FindEntry(archive, sheetPath);
                        if (entry != null)
                        {
                            using (System.IO.Stream stream = entry.Open())
                                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string[]>>(sheet.Key, ReadRows(stream, sharedStrings, dateStyles, decimalStyles)));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Picks one sheet by case-insensitive name, or the first sheet when sheetName is null or
        /// empty. Any missing link from the workbook to the worksheet entry returns an empty list
        /// rather than throwing.
        /// </summary>
        public static System.Collections.Generic.List<string[]> ReadSheet(string path, string sheetName)
        {
            using (System.IO.FileStream file = System.IO.File.OpenRead(path))
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Read))
            {
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> sheets = ReadSheetList(archive, out string workbookPath);
                if (sheets.Count == 0)
                    return new System.Collections.Generic.List<string[]>();
                // When nothing matches, FirstOrDefault returns a default pair whose Value is null,
                // which the next check catches. With duplicate names, the first in workbook order
                // wins.
                System.Collections.Generic.KeyValuePair<string, string> sheet = string.IsNullOrEmpty(sheetName)
                    ? sheets[0]
                    : sheets.FirstOrDefault(candidate => string.Equals(candidate.Key, sheetName, StringComparison.OrdinalIgnoreCase));
                if (sheet.Value == null)
                    return new System.Collections.Generic.List<string[]>();
                string baseDirectory = GetDirectory(workbookPath);
                System.Collections.Generic.Dictionary<string, string> relationships = ReadRelationships(archive, baseDirectory + Strings.Bci() + GetFileName(workbookPath) + Strings.BcJ(), baseDirectory);
                if (!relationships.TryGetValue(sheet.Value, out string sheetPath))
                    return new System.Collections.Generic.List<string[]>();
                // Shared strings and styles are loaded only once the sheet's target is known to
                // exist.
                System.Collections.Generic.List<string> sharedStrings = ReadSharedStrings(archive, relationships);
                bool[] dateStyles = ReadDateStyles(archive, relationships);
                int[] decimalStyles = ReadDecimalStyles(archive, relationships);
                System.IO.Compression.ZipArchiveEntry entry = FindEntry(archive, sheetPath);
                if (entry == null)
                    return new System.Collections.Generic.List<string[]>();
                using (System.IO.Stream stream = entry.Open())
                    return ReadRows(stream, sharedStrings, dateStyles, decimalStyles);
            }
        }

        /// <summary>
        /// Finds the workbook part through the root relationships and lists each sheet as (name,
        /// relationship id) in document order. workbookPath starts at the same entry name Save
        /// writes, and is replaced by the first type-keyed root relationship with the expected
        /// prefix and suffix.
        /// </summary>
        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> ReadSheetList(System.IO.Compression.ZipArchive archive, out string workbookPath)
        {
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> sheets = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            workbookPath = Strings.BCc();
            // Root targets are joined to the same fixed fallback that GetDirectory returns for a
            // path without a slash.
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> rootRelationships = ReadRelationships(archive, Strings.BCC(), Strings.p());
            foreach (System.Collections.Generic.KeyValuePair<string, string> relationship in rootRelationships)
            {
                // The prefix selects the entries that ReadRelationships stored under their type
                // rather than their id.
                if (relationship.Key.StartsWith(Strings.Bcj()) && relationship.Key.EndsWith(Strings.BcK()))
                {
                    workbookPath = relationship.Value;
                    break;
                }
            }
            XDocument workbook = LoadXml(archive, workbookPath);
            if (workbook == null || workbook.Root == null)
                return sheets;
            XElement sheetsElement = workbook.Root.Element(XName.Get(Strings.mJ(), Strings.Bck()));
            if (sheetsElement == null)
                return sheets;
            foreach (XElement sheetElement in sheetsElement.Elements(XName.Get(Strings.OM(), Strings.Bck())))
            {
                // Missing attributes fall back to a fixed string instead of null, so the later
                // dictionary lookups never receive a null key.
                string name = (string)sheetElement.Attribute((System.Xml.Linq.XName)Strings.Lc()) ?? Strings.p();
                string relationshipId = (string)sheetElement.Attribute(XName.Get(Strings.LH(), Strings.BcL())) ?? Strings.p();
                sheets.Add(new System.Collections.Generic.KeyValuePair<string, string>(name, relationshipId));
            }
            return sheets;
        }

        /// <summary>
        /// Maps each relationship to its resolved target twice, once by id and once by a fixed
        /// prefix plus its type, in one case-insensitive dictionary. A later relationship with the
        /// same id or type overwrites an earlier one. A missing or unreadable part yields an empty
        /// map.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> ReadRelationships(System.IO.Compression.ZipArchive archive, string relationshipsPath, string baseDirectory)
        {
            System.Collections.Generic.Dictionary<string, string> targets = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            XDocument document = LoadXml(archive, relationshipsPath);
            if (document == null || document.Root == null)
                return targets;
            foreach (XElement relationship in document.Root.Elements(XName.Get(Strings.Bcl(), Strings.BcM())))
            {
                string id = (string)relationship.Attribute((System.Xml.Linq.XName)Strings.SG()) ?? Strings.p();
                string type = (string)relationship.Attribute((System.Xml.Linq.XName)Strings.acR()) ?? Strings.p();
                string target = (string)relationship.Attribute((System.Xml.Linq.XName)Strings.Bcm()) ?? Strings.p();
                // A relationship without a target is ignored entirely, even if it has an id.
                if (target.Length == 0) continue;
                // A target starting with the marker string is taken as archive-absolute and loses
                // only its first character. Anything else is joined to baseDirectory, so base "a/"
                // and target "b/c.xml" give "a/b/c.xml".
                string targetPath = target.StartsWith(Strings.aGN()) ? target.Substring(1) : (baseDirectory + target);
                targetPath = targetPath.Replace('\\', '/');
                if (id.Length > 0) targets[id] = targetPath;
                if (type.Length > 0)
                    targets[Strings.Bcj() + type] = targetPath;
            }
            return targets;
        }

        /// <summary>
        /// Builds the shared-string table in item order. Every item adds exactly one entry, even an
        /// empty one, so list positions match the indexes stored in cells. Text elements are joined
        /// in document order, except those with a skippedName element between them and their item.
        /// </summary>
        private static System.Collections.Generic.List<string> ReadSharedStrings(System.IO.Compression.ZipArchive archive, System.Collections.Generic.Dictionary<string, string> relationships)
        {
            System.Collections.Generic.List<string> strings = new System.Collections.Generic.List<string>();
            if (!relationships.TryGetValue(Strings.BcN(), out string path))
                return strings;
            XDocument document = LoadXml(archive, path);
            if (document == null || document.Root == null)
                return strings;
            XName textName = XName.Get(Strings.Bcn(), Strings.Bck());
            XName skippedName = XName.Get(Strings.BcO(), Strings.Bck());
            foreach (XElement item in document.Root.Elements(XName.Get(Strings.Bco(), Strings.Bck())))
            {
                System.Text.StringBuilder text = new System.Text.StringBuilder();
                foreach (XElement textElement in item.Descendants(textName))
                {
                    bool skipped = false;
                    // The walk stops at the item itself, so ancestors above the item never cause a
                    // skip.
                    for (XElement parent = textElement.Parent; parent != null && (object)parent != (object)item; parent = parent.Parent)
                    {
                        if (parent.Name == skippedName) { skipped = true; break; }
                    }
                    if (!skipped)
                        text.Append(textElement.Value);
                }
                strings.Add(text.ToString());
            }
            return strings;
        }

        /// <summary>
        /// Returns one flag per cell format, in table order, so a cell's style index selects its
        /// flag directly. A format counts as a date when its id is in 14–22 or 45–47, or when it is
        /// a custom format that IsDateFormat accepts. With no style table or no cell-format list
        /// the array is empty, so every style index falls outside it.
        /// </summary>
        private static bool[] ReadDateStyles(System.IO.Compression.ZipArchive archive, System.Collections.Generic.Dictionary<string, string> relationships)
        {
            if (!relationships.TryGetValue(Strings.BcP(), out string path))
                return new bool[0];
            XDocument document = LoadXml(archive, path);
            if (document == null || document.Root == null)
                return new bool[0];
            System.Collections.Generic.HashSet<int> customDateFormats = new System.Collections.Generic.HashSet<int>();
            XElement numberFormats = document.Root.Element(XName.Get(Strings.Bcp(), Strings.Bck()));
            if (numberFormats != null)
                foreach (XElement numberFormat in numberFormats.Elements(XName.Get(Strings.BcQ(), Strings.Bck())))
                    if (int.TryParse((string)numberFormat.Attribute((System.Xml.Linq.XName)Strings.Bcq()), out int formatId) &&
                        IsDateFormat((string)numberFormat.Attribute((System.Xml.Linq.XName)Strings.BcR())))
                        customDateFormats.Add(formatId);
            XElement cellFormats = document.Root.Element(XName.Get(Strings.Bcr(), Strings.Bck()));
            if (cellFormats == null)
                return new bool[0];
            System.Collections.Generic.List<bool> result = new System.Collections.Generic.List<bool>();
            foreach (XElement cellFormat in cellFormats.Elements(XName.Get(Strings.BcS(), Strings.Bck())))
            {
                // A missing or unparsable id leaves formatId at 0, which is not a date unless a
                // custom format uses id 0.
                int.TryParse((string)cellFormat.Attribute((System.Xml.Linq.XName)Strings.Bcq()), out int formatId);
                bool isDate = (formatId >= 14 && formatId <= 22) || (formatId >= 45 && formatId <= 47) || customDateFormats.Contains(formatId);
                result.Add(isDate);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Parallel to ReadDateStyles: one entry per cell format, giving the fixed decimal count or
        /// -1 for none. Custom formats take their count from CountDecimals, which can itself return
        /// -1. Ids 2, 4, 8, 40 and 44 are treated as two decimals.
        /// </summary>
        private static int[] ReadDecimalStyles(System.IO.Compression.ZipArchive archive, System.Collections.Generic.Dictionary<string, string> relationships)
        {
            if (!relationships.TryGetValue(Strings.BcP(), out string path))
                return new int[0];
            XDocument document = LoadXml(archive, path);
            if (document == null || document.Root == null)
                return new int[0];
            System.Collections.Generic.Dictionary<int, int> customDecimals = new System.Collections.Generic.Dictionary<int, int>();
            XElement numberFormats = document.Root.Element(XName.Get(Strings.Bcp(), Strings.Bck()));
            if (numberFormats != null)
                foreach (XElement numberFormat in numberFormats.Elements(XName.Get(Strings.BcQ(), Strings.Bck())))
                    if (int.TryParse((string)numberFormat.Attribute((System.Xml.Linq.XName)Strings.Bcq()), out int formatId))
                        customDecimals[formatId] = CountDecimals((string)numberFormat.Attribute((System.Xml.Linq.XName)Strings.BcR()));
            XElement cellFormats = document.Root.Element(XName.Get(Strings.Bcr(), Strings.Bck()));
            if (cellFormats == null)
                return new int[0];
            System.Collections.Generic.List<int> result = new System.Collections.Generic.List<int>();
            foreach (XElement cellFormat in cellFormats.Elements(XName.Get(Strings.BcS(), Strings.Bck())))
            {
                int.TryParse((string)cellFormat.Attribute((System.Xml.Linq.XName)Strings.Bcq()), out int formatId);
                // Custom formats are checked first, so a custom entry that reuses one of the
                // listed built-in ids takes precedence over it.
                if (customDecimals.TryGetValue(formatId, out int decimals))
                    result.Add(decimals);
                else if (formatId == 2 || formatId == 4 || formatId == 40 || formatId == 8 || formatId == 44)
                    result.Add(2);
                else
                    result.Add(-1);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Counts the zeros after the decimal point in the first section of a format code, after
        /// removing quoted text, backslash-escaped characters and bracketed parts.
        /// "#,##0.00;(#,##0.00)" gives 2. "0.0#" gives 1, because # and ? continue the run but only
        /// 0 is counted. "0.###", "0", date formats and any code containing %, E or e give -1.
        /// </summary>
        private static int CountDecimals(string format)
        {
            if (string.IsNullOrEmpty(format) || IsDateFormat(format)) return -1;
            string section = format.Split(';')[0];
            System.Text.StringBuilder plain = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < section.Length; i++)
            {
                char ch = section[i];
                if (ch == '"') { inQuotes = !inQuotes; continue; }
                if (inQuotes) continue;
                if (ch == '\\') { i++; continue; }
                // An unclosed [ is kept as a plain character.
                if (ch == '[') { int close = section.IndexOf(']', i); if (close > i) { i = close; continue; } }
                plain.Append(ch);
            }
            string pattern = plain.ToString();
            // Percent and scientific patterns return -1, so their values go to the raw number
            // formatting instead.
            if (pattern.IndexOf('%') >= 0 || pattern.IndexOf('E') >= 0 || pattern.IndexOf('e') >= 0)
                return -1;
            int point = pattern.IndexOf('.');
            if (point < 0)
                return -1;
            int count = 0;
            for (int i = point + 1; i < pattern.Length && (pattern[i] == '0' || pattern[i] == '#' || pattern[i] == '?'); i++)
                if (pattern[i] == '0') count++;
            return count > 0 ? count : -1;
        }

        /// <summary>
        /// "yyyy-mm-dd" and "mm:ss" return true from their letters, and "[h]:mm" returns true from
        /// the bracket. "[Red]0.00" returns false, because only the first character after [ is
        /// tested and the rest up to ] is skipped.
        /// </summary>
        private static bool IsDateFormat(string format)
        {
            if (string.IsNullOrEmpty(format))
                return false;
            bool inQuotes = false;
            bool inBrackets = false;
            bool bracketStart = false;
            foreach (char ch in format)
            {
                if (inBrackets)
                {
                    // Elapsed time parts such as [h] or [ss] mark a time format. Colour, condition
                    // and locale parts in brackets do not.
                    if (bracketStart && (ch == 'h' || ch == 'H' || ch == 's' || ch == 'S'))
                        return true;
                    bracketStart = false;
                    if (ch == ']') inBrackets = false;
                    continue;
                }
                if (ch == '"') { inQuotes = !inQuotes; continue; }
                if (inQuotes) continue;
                if (ch == '[') { inBrackets = true; bracketStart = true; continue; }
                // Any y, d, h or s outside double quotes and brackets marks a date or time format.
                // A lone m is not checked.
                if (ch == 'y' || ch == 'Y' || ch == 'd' || ch == 'D' ||
                    ch == 'h' || ch == 'H' || ch == 's' || ch == 'S')
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Streams a worksheet with XmlReader, so only one row at a time becomes an XElement. Cells
        /// are placed by their reference column and rows by their row number, with gaps padded.
        /// Afterwards, empty rows at the start and end are removed, while empty rows in between
        /// stay.
        /// </summary>
        private static System.Collections.Generic.List<string[]> ReadRows(System.IO.Stream stream, System.Collections.Generic.List<string> sharedStrings, bool[] dateStyles, int[] decimalStyles)
        {
            System.Collections.Generic.List<string[]> rows = new System.Collections.Generic.List<string[]>();
            // CloseInput is false because the caller's using block owns and disposes the entry
            // stream.
            XmlReaderSettings settings = new XmlReaderSettings { CloseInput = false, IgnoreComments = true, IgnoreWhitespace = true };
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                while (!reader.EOF)
                {
                    // Rows are matched by local name only. Every other node is stepped over one at
                    // a time.
                    if (reader.NodeType != XmlNodeType.Element || reader.LocalName != Strings.Bcs())
                    {
                        reader.Read();
                        continue;
                    }
                    // A missing, unparsable or out-of-range row number falls back to the position
                    // after the last stored row, so unnumbered rows simply append.
                    if (!int.TryParse(reader.GetAttribute(Strings.BcT()), out int rowNumber) ||
                        rowNumber < 1 || rowNumber > MaxRowNumber)
                        rowNumber = rows.Count + 1;
                    // ReadFrom consumes the whole row and leaves the reader on the following node,
                    // so no extra Read is needed.
                    XElement rowElement = XNode.ReadFrom(reader) as XElement;
                    if (rowElement == null)
                        continue;
                    System.Collections.Generic.List<string> cells = new System.Collections.Generic.List<string>();
                    foreach (XElement cellElement in rowElement.Elements(XName.Get(Strings.Bct(), Strings.Bck())))
                    {
                        // A cell without a usable reference takes the next column. Gaps fill with
                        // empty strings, so cells at A and C give ["x", "", "y"]. A reference to
                        // an earlier or repeated column overwrites that position.
                        int column = ParseColumnIndex((string)cellElement.Attribute((System.Xml.Linq.XName)Strings.BcT()), cells.Count + 1);
                        while (cells.Count < column - 1)
                            cells.Add(string.Empty);
                        string value = ReadCellValue(cellElement, sharedStrings, dateStyles, decimalStyles);
                        if (cells.Count < column)
                            cells.Add(value);
                        else
                            cells[column - 1] = value;
                    }
                    // A later row element with the same number replaces the earlier one.
                    SetRow(rows, rowNumber, cells.ToArray());
                }
            }
            // All returns true for the zero-length padding arrays, so they count as empty here.
            // Trailing rows are trimmed first, then leading ones, so a sheet with no content
            // becomes an empty list. The first returned row need not be sheet row 1.
            int last = rows.Count - 1;
            while (last >= 0 && rows[last].All(string.IsNullOrEmpty))
                last--;
            if (last < rows.Count - 1)
                rows.RemoveRange(last + 1, rows.Count - 1 - last);
            int first = 0;
            while (first < rows.Count && rows[first].All(string.IsNullOrEmpty))
                first++;
            if (first > 0)
                rows.RemoveRange(0, first);
            return rows;
        }

        /// <summary>
        /// Places cells at the 1-based rowNumber: it pads with empty arrays up to the row before
        /// it, appends when the row is next, and replaces the row otherwise. With rows.Count 2 and
        /// rowNumber 5, two padding rows are added and the cells land at index 4.
        /// </summary>
        private static void SetRow(System.Collections.Generic.List<string[]> rows, int rowNumber, string[] cells)
        {
            while (rows.Count < rowNumber - 1)
                rows.Add(new string[0]);
            if (rows.Count == rowNumber - 1)
                rows.Add(cells);
            else
                rows[rowNumber - 1] = cells;
        }

        /// <summary>
        /// Turns one cell into display text according to its type attribute. Inline strings are
        /// joined from their text elements, and shared-string cells index into sharedStrings. One
        /// type maps its value to one of two fixed strings, and two other types return the raw
        /// value. Anything else is treated as a number, which may be shown as a date or with fixed
        /// decimals. A cell without a value element yields an empty string.
        /// </summary>
        private static string ReadCellValue(XElement cell, System.Collections.Generic.List<string> sharedStrings, bool[] dateStyles, int[] decimalStyles = null)
        {
            string type = (string)cell.Attribute((System.Xml.Linq.XName)Strings.Bcn()) ?? Strings.p();
            if (type == Strings.BcU())
            {
                XElement inlineString = cell.Element(XName.Get(Strings.KK(), Strings.Bck()));
                if (inlineString == null)
                    return string.Empty;
                var text = new System.Text.StringBuilder();
                foreach (XElement textElement in inlineString.Descendants(XName.Get(Strings.Bcn(), Strings.Bck())))
                    text.Append(textElement.Value);
                return text.ToString();
            }
            XElement valueElement = cell.Element(XName.Get(Strings.vP(), Strings.Bck()));
            if (valueElement == null)
                return string.Empty;
            if (type == Strings.Bcu())
            {
                // An out-of-range or unparsable index gives an empty string rather than an
                // exception.
                if (!int.TryParse(valueElement.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) ||
                    index < 0 || index >= sharedStrings.Count)
                    return string.Empty;
                return sharedStrings[index];
            }
            if (type == Strings.BcV())
                return valueElement.Value == Strings.W() ? Strings.BcW() : Strings.Bcv();
            if (type == Strings.Bcw() || type == Strings.BcX())
                return valueElement.Value;
            // The style parse always runs because it comes first in the condition. When the
            // attribute is missing or unparsable, style is set to 0, and the decimal check below
            // uses that 0. Serials start at 1, so 0 and negatives never become dates, and they
            // stay below the limit DateTime.FromOADate accepts.
            if (int.TryParse((string)cell.Attribute((System.Xml.Linq.XName)Strings.Bcu()), NumberStyles.Integer, CultureInfo.InvariantCulture, out int style) &&
                style >= 0 && style < dateStyles.Length && dateStyles[style] &&
                double.TryParse(valueElement.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double serial) &&
                serial >= 1d && serial < 2958466d)
            {
                // Any failure in the date conversion or its formatting falls through to the
                // numeric paths below.
                try
                {
                    System.DateTime date = System.DateTime.FromOADate(serial);
                    // Whole days use one invariant-culture format, and values with a time part use
                    // another.
                    return date.TimeOfDay == System.TimeSpan.Zero
                        ? date.ToString(Strings.kr(), CultureInfo.InvariantCulture)
                        : date.ToString(Strings.Xn(), CultureInfo.InvariantCulture);
                }
                catch { }
            }
            // Applies only when the style's count is positive. The value is rounded half away from
            // zero to that many places and formatted with a string built from the count, so
            // 3.14159 with a count of 2 rounds to 3.14.
            if (decimalStyles != null && style >= 0 && style < decimalStyles.Length && decimalStyles[style] > 0 &&
                double.TryParse(valueElement.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                return System.Math.Round(number, decimalStyles[style], MidpointRounding.AwayFromZero).ToString(Strings.Sb() + decimalStyles[style].ToString(), (System.IFormatProvider)CultureInfo.InvariantCulture);
            // FormatNumber leaves non-numeric text unchanged.
            return FormatNumber(valueElement.Value);
        }

        /// <summary>
        /// Returns text unchanged when it is empty, not an invariant-culture number, or not finite.
        /// Otherwise it formats the double with a fixed format string. If the output has an
        /// exponent, the string is parsed back and converted to decimal to get positional digits. A
        /// value outside decimal's range throws during the conversion, is caught, and keeps the
        /// exponent form.
        /// </summary>
        internal static string FormatNumber(string text)
        {
            if (string.IsNullOrEmpty(text) || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ||
                double.IsNaN(number) || double.IsInfinity(number))
                return text;
            string result = number.ToString(Strings.Bcx(), (System.IFormatProvider)CultureInfo.InvariantCulture);
            if (result.IndexOf('E') >= 0)
            {
                try
                {
                    result = ((decimal)double.Parse(result, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Reads the leading letters of a cell reference as a 1-based base-26 column, ignoring case
        /// and stopping at the first non-letter: "AB12" gives 1*26+2 = 28. An empty reference, one
        /// without leading letters, or one that exceeds 16,384 while being read returns fallback.
        /// </summary>
        private static int ParseColumnIndex(string reference, int fallback)
        {
            if (string.IsNullOrEmpty(reference))
                return fallback;
            int column = 0;
            foreach (char ch in reference)
            {
                if (ch >= 'A' && ch <= 'Z')
                    column = column * 26 + (ch - 'A' + 1);
                else if (ch >= 'a' && ch <= 'z')
                    column = column * 26 + (ch - 'a' + 1);
                else
                    break;
                // Checking inside the loop stops a long run of letters before it can overflow int.
                if (column > MaxColumnNumber)
                    return fallback;
            }
            return column > 0 ? column : fallback;
        }

        /// <summary>
        /// Compares names after turning backslashes into slashes on both sides, dropping leading
        /// slashes from the requested path and ignoring case. The scan is linear and the first
        /// match wins.
        /// </summary>
        private static System.IO.Compression.ZipArchiveEntry FindEntry(System.IO.Compression.ZipArchive archive, string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            string normalized = path.Replace('\\', '/').TrimStart('/');
            foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
                if (string.Equals(entry.FullName.Replace('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase))
                    return entry;
            return null;
        }

        /// <summary>
        /// Returns null both when the entry is missing and when opening or parsing it throws, so
        /// callers treat a corrupt part like an absent one.
        /// </summary>
        private static XDocument LoadXml(System.IO.Compression.ZipArchive archive, string path)
        {
            System.IO.Compression.ZipArchiveEntry entry = FindEntry(archive, path);
            if (entry == null)
                return null;
            try
            {
                using (System.IO.Stream stream = entry.Open())
                    return XDocument.Load(stream);
            }
            catch { return null; }
        }

        /// <summary>
        /// Keeps everything up to and including the last slash, so "a/b/c.xml" gives "a/b/". A path
        /// without a slash gives a fixed fallback string.
        /// </summary>
        private static string GetDirectory(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash >= 0 ? path.Substring(0, slash + 1) : Strings.p();
        }

        /// <summary>
        /// Returns the part after the last slash, or the whole path when there is none: "a/b/c.xml"
        /// gives "c.xml".
        /// </summary>
        private static string GetFileName(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash >= 0 ? path.Substring(slash + 1) : path;
        }
    }
}
