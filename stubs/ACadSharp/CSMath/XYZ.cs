// Replacement for ACadSharp: CSMath's three-dimensional point.
namespace CSMath;

public struct XYZ
{
    public double X;
    public double Y;
    public double Z;

    public XYZ(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}
