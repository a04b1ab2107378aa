/*
 * Carries an import outcome: Error holds a message when reading or header checks fail, and
 * otherwise Changes and NewSheets hold the edits.
 */
using System.Collections.Generic;

namespace QUANOVIO.SheetEdit.Helpers
{
    /// <summary>
    /// Excel 가져오기 결과
    /// </summary>
    public class ExcelImportResult
    {
        public string Error { get; set; }
        public List<ExcelChangeItem> Changes { get; set; } = new List<ExcelChangeItem>();
        public List<NewSheetFromExcel> NewSheets { get; set; } = new List<NewSheetFromExcel>();
        public bool HasError => !string.IsNullOrEmpty(Error);
        public bool HasAnyWork => Changes.Count > 0 || NewSheets.Count > 0;
    }
}
