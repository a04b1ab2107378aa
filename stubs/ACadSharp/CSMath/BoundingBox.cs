// Replacement for ACadSharp: CSMath's axis-aligned bounding box.
using System;
using System.Collections.Generic;

namespace CSMath;

public readonly struct BoundingBox
{
    public BoundingBox(XYZ min, XYZ max, BoundingBoxExtent extent)
    {
        Min = min;
        Max = max;
        Extent = extent;
    }

    public XYZ Min { get; }
    public XYZ Max { get; }
    public BoundingBoxExtent Extent { get; }

    /// <summary>The box around the points: Null when there are none, Point when they all coincide.</summary>
    internal static BoundingBox FromPoints(IEnumerable<XYZ> points)
    {
        bool any = false;
        XYZ min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
        XYZ max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
        foreach (XYZ p in points)
        {
            any = true;
            min = new XYZ(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new XYZ(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }
        if (!any)
        {
            return new BoundingBox(default, default, BoundingBoxExtent.Null);
        }
        bool point = min.X == max.X && min.Y == max.Y && min.Z == max.Z;
        return new BoundingBox(min, max, point ? BoundingBoxExtent.Point : BoundingBoxExtent.Finite);
    }
}
