// Replacement for ACadSharp: a diameter DIMENSION.
namespace ACadSharp.Entities;

public class DimensionDiameter : Dimension
{
}
