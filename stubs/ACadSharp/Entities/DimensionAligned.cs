// Replacement for ACadSharp: an aligned DIMENSION between FirstPoint and SecondPoint (groups 13, 14).
using CSMath;

namespace ACadSharp.Entities;

public class DimensionAligned : Dimension
{
    public XYZ FirstPoint { get; internal set; }
    public XYZ SecondPoint { get; internal set; }
}
