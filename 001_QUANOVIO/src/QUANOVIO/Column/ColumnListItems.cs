/*
 * Item types for the column lists: a colour choice with a short value and a hex string, a
 * checkable wrapper around a Revit FamilySymbol, a size summary, and a result row.
 */
using System.Windows;

namespace QUANOVIO.Column
{
    public class ColorOption
    {
        public short Value { get; set; }
        public string Display { get; set; }
        public string ColorHex { get; set; }
    }

    public class TypeItem
    {
        public Autodesk.Revit.DB.FamilySymbol Symbol { get; set; }
        /// <summary>
        /// Returns an empty string when Symbol or its name is null, so Name is never null.
        /// </summary>
        public string Name => Symbol?.Name ?? "";
        /// <summary>
        /// New type items start checked.
        /// </summary>
        public bool IsChecked { get; set; } = true;
    }

    public class ColumnSizeInfo
    {
        public string TextValue { get; set; }
        public string SizeText { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Width and height are held in millimetres, as the suffix states.
        /// </summary>
        public double Width_mm { get; set; }
        public double Height_mm { get; set; }
        public string MatchInfo { get; set; }
    }

    public class ColumnResultRow
    {
        public string Text { get; set; }
        public string SizeText { get; set; }
        public string TypeName { get; set; }
        public string Status { get; set; }
        public int Count { get; set; }
    }
}
