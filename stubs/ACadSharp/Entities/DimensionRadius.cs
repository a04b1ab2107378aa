// Replacement for ACadSharp: a radius DIMENSION.
namespace ACadSharp.Entities;

public class DimensionRadius : Dimension
{
}
