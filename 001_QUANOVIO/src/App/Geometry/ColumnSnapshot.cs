using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.Column;

namespace App.Geometry
{
    /// <summary>
    /// This is the drawing data, position and symbol of one column, kept on the element as JSON.
    /// </summary>
    internal class ColumnSnapshot
    {
        /// <summary>
        /// Quantity starts at 1 unless the stored JSON gives another value.
        /// </summary>
        public int Quantity = 1;
        public string Name;
        public string ElementHandle;
        public string LabelText;
        public List<string> RelatedIds = new List<string>();
        public double Offset;
        public double Width;
        public double Depth;
        public double Rotation;
        public short RowIndex;
        public short ColumnIndex;
        public double PositionX;
        public double PositionY;
        public string SymbolUniqueId;
        public bool IsPlaced;

        internal static ColumnSnapshot Create(ColumnMetrics source, string name,
            short rowIndex, short columnIndex,
            XYZ position,
            FamilySymbol symbol, bool isPlaced)
        {
            ColumnSnapshot snapshot = new ColumnSnapshot
            {
                Name = name, RowIndex = rowIndex, ColumnIndex = columnIndex, IsPlaced = isPlaced
            };
            // Source must not be null, but its Anchor and Handles may be.
            snapshot.ApplySource(source);

            // A null position leaves X and Y at 0. Z is never kept.
            if (position != null) { snapshot.PositionX = position.X; snapshot.PositionY = position.Y; }
            snapshot.SymbolUniqueId = symbol?.UniqueId;
            return snapshot;
        }

        internal void ApplySource(ColumnMetrics source)
        {
            ElementHandle = source.Anchor?.Handle;
            // The handles are copied into a new list so later changes to source do not reach the
            // snapshot. Null handles give an empty list.
            RelatedIds = new List<string>(source.Handles ?? new List<string>());
            LabelText = ColumnEventHandler.NormalizeForKey(source.Anchor?.Text);
            // The names differ from the source: Offset takes CenterX, Width takes CenterY, Depth
            // takes Width, and Rotation takes Depth.
            Offset = source.CenterX;
            Width = source.CenterY;
            Depth = source.Width;
            Rotation = source.Depth;
        }

        internal ColumnSnapshot Clone()
        {
            // This is a shallow copy, so the clone and the original share one RelatedIds list.
            return (ColumnSnapshot)MemberwiseClone();
        }

        internal static void StoreIn(Element element, ColumnSnapshot snapshot)
        {
            ColumnStorage.SaveJson(element, snapshot);
        }

        internal static ColumnSnapshot Load(Element element)
        {
            // Returns null when nothing is stored or the JSON cannot be read.
            return ColumnStorage.LoadJsonEntity<ColumnSnapshot>(element);
        }
    }
}
