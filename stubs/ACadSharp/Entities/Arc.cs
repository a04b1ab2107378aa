// Replacement for ACadSharp: an ARC; angles in radians, counter-clockwise from StartAngle to EndAngle.
using System;
using System.Collections.Generic;
using CSMath;

namespace ACadSharp.Entities;

public class Arc : Circle
{
    public double StartAngle { get; internal set; }
    public double EndAngle { get; internal set; }

    internal override IEnumerable<XYZ> ExtentPoints(int depth) => SweepPoints(Center, Radius, StartAngle, EndAngle);

    /// <summary>The ends of a counter-clockwise arc and the quadrant points it passes.</summary>
    internal static IEnumerable<XYZ> SweepPoints(XYZ center, double radius, double start, double end)
    {
        if (end < start)
        {
            end += 2 * Math.PI;
        }
        Func<double, XYZ> at = a => new XYZ(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a), center.Z);
        yield return at(start);
        yield return at(end);
        for (double a = Math.Ceiling(start / (Math.PI / 2)) * (Math.PI / 2); a < end; a += Math.PI / 2)
        {
            yield return at(a);
        }
    }
}
