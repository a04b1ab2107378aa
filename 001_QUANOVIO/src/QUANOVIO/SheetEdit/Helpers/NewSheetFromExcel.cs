/*
 * Describes a sheet to create from an import row without an ID; ExtraParams maps other editable
 * column keys to cell text.
 */
using System.Collections.Generic;

namespace QUANOVIO.SheetEdit.Helpers
{
    /// <summary>
    /// Excel에서 추가된 신규 시트 정보
    /// </summary>
    public class NewSheetFromExcel
    {
        public string SheetNumber { get; set; } 
        public string SheetName { get; set; } 
        public string TitleblockName { get; set; } 
        public Dictionary<string, string> ExtraParams { get; set; }
    }
}
