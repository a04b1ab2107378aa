using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using QUANOVIO.SheetEdit.Helpers;
using QUANOVIO.SheetEdit.ViewModels;

namespace QUANOVIO.SheetEdit.Handlers
{
    /// <summary>
    /// Request object passed from the UI to the external event handler.
    /// </summary>
    public class SheetEditRequest
    {
        public RequestType Type { get; set; }
        public List<(string SheetNumber, string SheetName)> NewSheetList { get; set; }
        public ElementId TitleblockTypeId { get; set; }
        public List<ElementId> TargetSheetIds { get; set; }
        public List<SheetChangeItem> Changes { get; set; }
        // For CreateSheetsFromExcel: parsed row data
        public List<NewSheetFromExcel> NewSheetsFromExcel { get; set; }
        // For AddParameter / DeleteParameter
        public List<string> ParameterNames { get; set; }
    }

    /// <summary>One cell change from DataTable.</summary>
    public class SheetChangeItem
    {
        /// <summary>
        /// Built from the grid row's COL_ID value.
        /// </summary>
        public ElementId SheetId { get; set; }
        public string ColumnKey { get; set; }  // SheetNumber, SheetName, or param name
        /// <summary>
        /// The cell's current string form, taken as it stood when the change was collected.
        /// </summary>
        public string NewValue { get; set; }
    }
}
