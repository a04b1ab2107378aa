using QUANOVIO.SheetEdit.ViewModels;

namespace QUANOVIO.SheetEdit.Helpers
{
    /// <summary>
    /// The column keys of the sheet table as the workbook sees them. They are the view model's
    /// column names, so export and import find the same columns that the grid holds.
    /// </summary>
    public static class ParameterConstants
    {
        public const string ColSheetId = SheetEditViewModel.COL_ID;
        public const string ColSheetNumber = SheetEditViewModel.COL_NUMBER;
        public const string ColSheetName = SheetEditViewModel.COL_NAME;
        public const string ColTitleblockType = SheetEditViewModel.COL_TITLEBLOCK;
        public const string ColViewports = SheetEditViewModel.COL_SCALE;
    }
}
