/*
 * Extends the revision row with per-point data: a snapshot, its source metrics, a location, flags,
 * two offsets and a nullable height.
 */
using Autodesk.Revit.DB;
using App.Geometry;

namespace QUANOVIO.Column
{
    public class PointRevisionRow : ColumnRevisionRow
    {
        internal ColumnSnapshot Snapshot;
        internal ColumnMetrics Source;
        internal XYZ Location;
        internal bool IsAnchored;
        internal bool IsMirrored;
        internal ElementId SymbolId2;
        internal double BaseOffset;
        internal double TopOffset;
        internal double? Height;
    }
}
