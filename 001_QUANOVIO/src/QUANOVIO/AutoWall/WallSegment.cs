using System;
using Autodesk.Revit.DB;

namespace QUANOVIO.AutoWall
{
    /// <summary>A wall centre line in drawing units, with its thickness in mm and the label it took.</summary>
    public class WallSegment
    {
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double Thickness { get; set; }
        public string NameFilter { get; set; }
        /// <summary>Set on centre lines drawn from a single line with a leader label.</summary>
        public bool IsActive { get; set; }
    }

    /// <summary>One straight CAD line in drawing units.</summary>
    public class LineSegment
    {
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }

        public double Len => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));

        /// <summary>Unit direction from the first point to the second; (0, 0) for a zero-length line.</summary>
        public (double X, double Y) Dir
        {
            get
            {
                double len = Len;
                return len < 1e-12 ? (0.0, 0.0) : ((X2 - X1) / len, (Y2 - Y1) / len);
            }
        }
    }

    /// <summary>A CAD text: its insertion point and the type name it reads.</summary>
    public class WallQuery
    {
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        public string TypeName { get; set; }
    }

    /// <summary>A wall type in the type list; ticked types are the ones placed.</summary>
    public class WallTypeItem
    {
        public WallTypeItem() { }

        public WallTypeItem(WallType type)
        {
            RevitType = type;
            Name = type?.Name;
        }

        public WallType RevitType { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
        /// <summary>Width in mm; 0 without a type.</summary>
        public double Thickness => RevitType == null ? 0 : RevitType.Width * 304.8;
        public string DisplayName => Name;

        /// <summary>A leader's sample text names this type (trimmed, case ignored).</summary>
        public bool MatchesTag(string tag) =>
            string.Equals((Name ?? "").Trim(), (tag ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Spatial hash of segment endpoints: node i is end i % 2 of segment i / 2.</summary>
    internal struct GridIndex
    {
        public System.Collections.Generic.List<LineSegment> Segments;
        public System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>> Cells;
    }

    internal struct Direction2D
    {
        public double X;
        public double Y;
    }

    public enum WallAction { LoadData, LoadTypes, PickCAD, PlaceWalls, PlaceArchWalls, CompareRevision, ApplyRevision }

    /// <summary>The answer to the overwrite prompt when new walls meet existing ones.</summary>
    public enum OverwriteChoice { Modified, Unchanged, Removed, Added }
}
