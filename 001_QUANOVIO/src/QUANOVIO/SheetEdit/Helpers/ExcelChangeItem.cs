namespace QUANOVIO.SheetEdit.Helpers
{
    /// <summary>
    /// 기존 시트 변경 항목
    /// </summary>
    public class ExcelChangeItem
    {
        public string SheetIdStr { get; set; }   // [ID]
        public string ColumnKey { get; set; }     // ColSheetNumber, ColSheetName, 또는 파라미터명
        /// <summary>
        /// Empty when the sheet ID was not found in the current table.
        /// </summary>
        public string OldValue { get; set; }
        public string NewValue { get; set; }
    }
}
