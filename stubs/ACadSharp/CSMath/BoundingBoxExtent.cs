// Replacement for ACadSharp: what a CSMath bounding box covers.
namespace CSMath;

public enum BoundingBoxExtent
{
    Null,
    Point,
    Finite,
    Infinite
}
