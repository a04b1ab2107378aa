// Replacement for ACadSharp: CSMath's two-dimensional point.
namespace CSMath;

public struct XY
{
    public double X;
    public double Y;

    public XY(double x, double y)
    {
        X = x;
        Y = y;
    }
}
