// Replacement for ACadSharp: a CIRCLE.
using System.Collections.Generic;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>
/// Center and Radius have internal setters in this stub, unlike ACadSharp, where they are public.
/// </summary>
public class Circle : Entity
{
    public XYZ Center { get; internal set; }
    public double Radius { get; internal set; }

    internal override IEnumerable<XYZ> ExtentPoints(int depth) => new[]
    {
        new XYZ(Center.X - Radius, Center.Y - Radius, Center.Z),
        new XYZ(Center.X + Radius, Center.Y + Radius, Center.Z)
    };
}
