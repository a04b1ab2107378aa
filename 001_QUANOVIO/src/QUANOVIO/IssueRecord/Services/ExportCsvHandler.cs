/*
 * Exports issue groups to an .xlsx workbook. Export asks the user for a path and confirms
 * overwriting through Shared.Msg. It then writes one sheet built by BuildSheet through
 * SpreadsheetFile.Save and offers to open the result with the shell. Errors while writing and
 * while opening are reported in separate message boxes instead of being thrown.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.IssueRecord.Models;
using Microsoft.Win32;
using System.Windows;
using System.IO;
using System.Diagnostics;
using App.Failures;

namespace QUANOVIO.IssueRecord.Services
{
    public static class ExportCsvHandler
    {
        public static void Export(IEnumerable<IssueGroup> groups, string docTitle)
        {
            var saveDialog = new SaveFileDialog
            {
                Title = Shared.Lang.T("导出问题报告", "Export Issue Report"),
                Filter = Shared.Lang.T("Excel 工作簿 (*.xlsx)|*.xlsx", "Excel Workbook (*.xlsx)|*.xlsx"),
                FileName = BuildDefaultFileName(docTitle),
                DefaultExt = ".xlsx",
                OverwritePrompt = true
            };
            // With the dialog's own prompt turned off, the ConfirmOverwrite call below is the
            // single check before an existing file is replaced.
            saveDialog.OverwritePrompt = false;

            if (saveDialog.ShowDialog() != true) return;

            if (!Shared.Msg.ConfirmOverwrite(null, saveDialog.FileName))
                return;

            try
            {
                SpreadsheetFile.Save(new[] { BuildSheet(groups) }, saveDialog.FileName);

                var notifyResult = Shared.Msg.Show(
                    string.Format(Shared.Lang.T("报告已成功导出至：{0}\n\n是否立即打开文件？", "Report exported to: {0}\n\nOpen now?"), saveDialog.FileName),
                    Shared.Lang.T("导出成功", "Success"), MessageBoxButton.YesNo, MessageBoxImage.Information);

                if (notifyResult == MessageBoxResult.Yes)
                {
                    // UseShellExecute hands the path to the shell, which opens it with the program
                    // associated with .xlsx files.
                    try { Process.Start(new ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true }); }
                    catch (Exception openEx)
                    {
                        Shared.Msg.Notify(Shared.Lang.T("文件已导出但打开失败：", "Exported but failed to open: ") + openEx.Message,
                                                 Shared.Lang.T("导出成功", "Success"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                Shared.Msg.Notify(Shared.Lang.T("导出失败，请检查文件是否被其他程序占用：", "Export failed, file may be in use: ") + ex.Message,
                                         Shared.Lang.T("导出失败", "Export Failed"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Flattens groups into one row per related element, repeating the group columns and the
        /// group's total element count on each row. A group with 3 elements gives 3 rows whose
        /// count column is "3". A group without elements still gets one row, with count "0" and the
        /// element columns blank.
        /// </summary>
        private static SpreadsheetFile.Sheet BuildSheet(IEnumerable<IssueGroup> groups)
        {
            // Headers are split on commas, so header text must stay comma-free; both languages
            // give 11 columns, matching the 11 cells of every row.
            var headers = Shared.Lang.T(
                "ID,问题名称,备注,颜色,创建时间,关联构件数量,来源类型,构件ElementID,构件类别,构件族与类型,所属链接文件",
                "ID,Issue Name,Note,Color,Created At,Element Count,Source Type,Element ID,Category,Family Type,Revit File Name")
                .Split(new char[] { ',' });

            var rows = new List<string[]>();
            foreach (var g in groups)
            {
                string ct = g.CreatedAt.ToString("yyyy-MM-dd HH:mm");
                if (g.Elements == null || g.Elements.Count == 0)
                {
                    rows.Add(new[] { g.Id ?? "", g.Name ?? "", g.Note ?? "", g.ColorHex ?? "",
                                     ct, "0", "", "", "", "", "" });
                    continue;
                }
                foreach (var rel in g.Elements)
                {
                    rows.Add(new[] { g.Id ?? "", g.Name ?? "", g.Note ?? "", g.ColorHex ?? "", ct,
                                     g.Elements.Count.ToString(), rel.IsLinked ? "链接模型" : "元素", rel.ElementId.ToString(), rel.Category ?? "", rel.FamilyType ?? "", rel.RevitFileName ?? "" });
                }
            }

            return new SpreadsheetFile.Sheet
            {
                Name = "问题记录",
                Headers = new List<string>(headers),
                Rows = rows,
                NumericColumns = new HashSet<int> { 5, 7 },
            };
        }

        /// <summary>
        /// A blank title falls back to "IssueRecord", and each character invalid in a file name
        /// becomes "_". For example, "A:B" yields "A_B", followed by the report suffix and today's
        /// date as yyyyMMdd.
        /// </summary>
        private static string BuildDefaultFileName(string docTitle)
        {
            var safe = string.IsNullOrWhiteSpace(docTitle) ? "IssueRecord" : docTitle;
            foreach (var ch in Path.GetInvalidFileNameChars())
                safe = safe.Replace(ch.ToString(), "_");
            return string.Format("{0}_问题报告_{1}.xlsx", safe, DateTime.Now.ToString("yyyyMMdd"));
        }
    }
}
