// Replacement for ACadSharp: a rotated, horizontal or vertical DIMENSION; Rotation in radians.
namespace ACadSharp.Entities;

public class DimensionLinear : DimensionAligned
{
    public double Rotation { get; internal set; }
}
