// Stand-in for Revit's API: Autodesk.Revit.DB.Plane, an origin with an orthonormal frame, computed for real.
namespace Autodesk.Revit.DB
{
    public class Plane : GeometryObject
    {
        private Plane(XYZ origin, XYZ xVec, XYZ yVec)
        {
            Origin = origin; XVec = xVec; YVec = yVec; Normal = xVec.CrossProduct(yVec).Normalize();
        }

        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public XYZ Normal { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            // Any x axis perpendicular to the normal: Z x n, or X when the normal is vertical.
            XYZ x = XYZ.BasisZ.CrossProduct(n);
            x = x.GetLength() < 1e-9 ? XYZ.BasisX : x.Normalize();
            return new Plane(origin, x, n.CrossProduct(x));
        }
    }
}
