/*
 * Holds the settings for a grid fill: the separator and axis-join strings, which default to
 * AxisCodec's separators, plus the axis order and oversize mode.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.ParameterFill.Handlers
{
    public class GridFillOptions
    {
        public string Separator { get; set; } = AxisCodec.BlockSep;
        public string AxisJoin  { get; set; } = AxisCodec.JoinSep;
        public GridAxisOrder AxisOrder { get; set; }
        public GridOversizeMode Oversize { get; set; }
    }
}
