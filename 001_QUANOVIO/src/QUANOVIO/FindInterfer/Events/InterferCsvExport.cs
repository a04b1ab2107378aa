using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using QUANOVIO.FindInterfer.Models;
using QUANOVIO.SchedulePlus;
using QUANOVIO.Shared;

namespace QUANOVIO.FindInterfer.Events
{
    /// <summary>
    /// Export ผล Check ออกไฟล์ .xlsx: โหมด multi-file เขียนทุก check เป็น sheet ของไฟล์เดียว
    /// (<see cref="ExportMany"/>) / โหมด single-file เขียน sheet เดียว (<see cref="Export"/>)
    /// หัว sheet ใช้ข้อความตามภาษาปัจจุบัน (<see cref="ExcelHelper.ExportSheets"/> เป็นตัวเขียนไฟล์)
    /// </summary>
    public static class InterferCsvExport
    {
        /// <summary>
        /// Export SINGLE-FILE mode. SaveFileDialog .xlsx; filename = "<DocTitle sanitized>_<yyyy-MM-dd_HH-mm>.xlsx"
        /// ; <c>OverwritePrompt=false</c> + ConfirmOverwrite.
        /// Return คำอัปเดต (count or error) / null = user cancel.
        /// </summary>
        public static string Export(IList<InterferHit> hits, string docTitle)
        {
            // A null or empty list returns a message and never null, so callers can tell "nothing
            // to export" apart from a cancelled dialog, which returns null.
            if (hits == null || hits.Count == 0) { return Lang.T("ไม่มีผล", "No results"); }

            // The save dialog opens only after the empty check, so the user is never asked for a
            // path when there is nothing to write.
            string path = GetSavePath(docTitle);
            if (path == null) { return null; }

            return WriteSheets(new List<KeyValuePair<string, DataTable>>
            {
                new KeyValuePair<string, DataTable>(Lang.T("ผลการตรวจสอบ", "Check Results"), BuildTable(hits)),
            }, path, hits.Count);
        }

        /// <summary>
        /// Export MULTI-FILE mode — Save checks (<see cref="SavedCheck"/>), แต่ละ check = 1 sheet
        /// ใน workbook เดียว (tab = ชื่อ check). Return "Exported ..." / error / null=cancel.
        /// </summary>
        public static string ExportMany(IList<SavedCheck> checks, string docTitle = null)
        {
            // This follows the same rule as Export: a message for no input, and null only for a
            // cancelled dialog or a declined overwrite.
            if (checks == null || checks.Count == 0) { return Lang.T("ไม่มีผล", "No results"); }

            // sheets มาก่อน — ข้าม check ว่าง/ไม่มี hit โดยไม่เรียกหน้าต่าง save ทิ้ง
            var sheets = new List<KeyValuePair<string, DataTable>>();
            int total = 0;
            foreach (SavedCheck c in checks)
            {
                // Null checks and checks with no hits get no tab and add nothing to the total.
                if (c is null || c.Hits is null || c.Hits.Count == 0) { continue; }
                // Names are passed to ExportSheets as given, and a blank name falls back to
                // "Check", so several checks can arrive with the same tab name.
                sheets.Add(new KeyValuePair<string, DataTable>(
                    string.IsNullOrWhiteSpace(c.Name) ? "Check" : c.Name, BuildTable(c.Hits)));
                // The total counts only the checks that were kept. For example, checks with 3, 0
                // and 5 hits give two tabs and a total of 8.
                total += c.Hits.Count;
            }
            // Every check was empty, so return before the dialog is shown.
            if (sheets.Count == 0) { return Lang.T("ไม่มีผล", "No results"); }

            string path = GetSavePath(docTitle);
            if (path == null) { return null; }
            return WriteSheets(sheets, path, total);
        }

        /// <summary>SaveFileDialog .xlsx ใช้ร่วม — filename จาก docTitle sanitize + timestamp; null = cancel.</summary>
        private static string GetSavePath(string docTitle)
        {
            // Each invalid file-name character becomes '_', so "A/B" becomes "A_B". The
            // minute-level time suffix means two exports in the same minute propose the same file
            // name.
            string name = string.IsNullOrWhiteSpace(docTitle) ? "Check Results" : docTitle;
            foreach (char c in Path.GetInvalidFileNameChars()) { name = name.Replace(c, '_'); }

            var sfd = new SaveFileDialog
            {
                Title = Lang.T("Export สรุปผลการตรวจสอบ", "Export Check Results"),
                Filter = Lang.T("Excel (*.xlsx)|*.xlsx", "Excel (*.xlsx)|*.xlsx"),
                FileName = $"{name}_{DateTime.Now:yyyy-MM-dd_HH-mm}",
                DefaultExt = ".xlsx",
            };
            // OverwritePrompt=false → ยืนยันการเขียนทับผ่าน ConfirmOverwrite แทน
            sfd.OverwritePrompt = false;
            // ShowDialog returns bool?, and anything but true counts as a cancel.
            if (sfd.ShowDialog() != true) { return null; }
            // Declining the overwrite is treated as a cancel, so it returns null and nothing is
            // written.
            if (!Msg.ConfirmOverwrite(null, sfd.FileName)) { return null; }
            return sfd.FileName;
        }

        /// <summary>เขียน DataTable หนึ่ง sheet ต่อ tab ลง <see cref="ExcelHelper.ExportSheets"/> + คืน "Exported ..."
        /// / error message — ใช้ร่วม single-file + multi-file.</summary>
        private static string WriteSheets(IList<KeyValuePair<string, DataTable>> sheets, string path, int hitCount)
        {
            try
            {
                ExcelHelper.ExportSheets(sheets, path);
                // The tab count is mentioned only when more than one sheet was written. A single
                // sheet reports just the hit count passed in by the caller.
                return sheets.Count > 1
                    ? string.Format(Lang.T("Export: {0} แท็บ ({1} รายการ) → {2}", "Exported: {0} tabs ({1} found) → {2}"), sheets.Count, hitCount, path)
                    : string.Format(Lang.T("Export: {0} รายการ → {1}", "Exported: {0} found → {1}"), hitCount, path);
            }
            catch (IOException ex)
            {
                // ไฟล์ถูกล็อค (เปิดอยู่) — IOException ติดแยกก่อน catch-all
                return Lang.T("Export ไม่สำเร็จ — ไฟล์ถูกเปิดอยู่: ", "Export failed - file is open: ") + ex.Message;
            }
            catch (Exception ex)
            {
                // Any other exception also becomes a returned message instead of propagating to
                // the caller.
                return Lang.T("Export ไม่สำเร็จ: ", "Export failed: ") + ex.Message;
            }
        }

        /// <summary>DataTable 10 คอลัมน์ หัว sheet ตามภาษาปัจจุบัน — ใช้ร่วม single/multi.</summary>
        private static DataTable BuildTable(IList<InterferHit> hits)
        {
            var dt = new DataTable();
            foreach (string col in new[] { Lang.T("การทับ", "Match"), "A ID",
                                  Lang.T("หมวดหมู่ A", "A Category"), Lang.T("ประเภท A", "A Type"), Lang.T("เอกสาร A", "A Document"),
                                  "B ID",
                                  Lang.T("หมวดหมู่ B", "B Category"), Lang.T("ประเภท B", "B Type"), Lang.T("เอกสาร B", "B Document"),
                                  Lang.T("%ทับกัน", "% Overlap") })
            {
                dt.Columns.Add(col, typeof(string));
            }

            // InvariantCulture: export ค่า % ใช้จุดเป็นทศนิยมเสมอ
            foreach (InterferHit h in hits)
            {
                // Null entries are skipped and produce no row.
                if (h is null) { continue; }
                // Values are added by position, so their order must follow the ten columns added
                // above. Exact hits always write 100.0 whatever Percent holds. Partial hits are
                // rounded to one decimal with a dot, so 45.678 gives "45.7".
                dt.Rows.Add(
                    h.IsExact ? Lang.T("ตรงกันสนิท", "Exact match") : Lang.T("ทับกันบางส่วน", "Partial overlap"),
                    CacheKey(h.First), Category(h.First), FamilyType(h.First), DocTitle(h.First),
                    CacheKey(h.Second), Category(h.Second), FamilyType(h.Second), DocTitle(h.Second),
                    (h.IsExact ? 100.0 : h.Percent).ToString("0.0", CultureInfo.InvariantCulture));
            }
            return dt;
        }

        /// <summary>
        /// A linked element gets an "L" prefix, so linked id 42 gives "L42" and host id 42 gives
        /// "42". Unlike InterferItem.Key, this carries no link instance id.
        /// </summary>
        private static string CacheKey(InterferItem it) { return it == null ? string.Empty : (it.IsLinked ? "L" : string.Empty) + it.Id.ToString(); }
        private static string Category(InterferItem it) { return it == null ? string.Empty : it.Category; }
        private static string FamilyType(InterferItem it) { return it == null ? string.Empty : it.FamilyType; }
        private static string DocTitle(InterferItem it) { return it == null ? string.Empty : it.DocTitle; }
    }
}
