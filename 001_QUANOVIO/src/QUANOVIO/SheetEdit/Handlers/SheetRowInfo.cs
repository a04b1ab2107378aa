/*
 * Holds one sheet's values as text for the grid: id, number, name, title block, scales, and a map
 * from parameter name to value.
 */
using System.Collections.Generic;

namespace QUANOVIO.SheetEdit.Handlers
{
    public class SheetRowInfo
    {
        public Autodesk.Revit.DB.ElementId? SheetId { get; set; }
        public string? SheetNumber { get; set; }
        public string? SheetName { get; set; }
        public string? TitleblockName { get; set; }
        public string? Scales { get; set; }
        public Dictionary<string, string>? ExtraParams { get; set; }
    }
}
