// Replacement for ACadSharp: a LINE.
using System.Collections.Generic;
using CSMath;

namespace ACadSharp.Entities;

public class Line : Entity
{
    /// <summary>
    /// The setters are internal here, unlike ACadSharp's public ones.
    /// </summary>
    public XYZ StartPoint { get; internal set; }
    public XYZ EndPoint { get; internal set; }

    internal override IEnumerable<XYZ> ExtentPoints(int depth) => new[] { StartPoint, EndPoint };
}
