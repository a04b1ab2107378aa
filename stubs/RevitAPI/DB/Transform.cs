// Stand-in for Revit's API: Autodesk.Revit.DB.Transform, an affine 3D transform (basis vectors and origin), computed for real.
namespace Autodesk.Revit.DB
{
    public class Transform
    {
        private Transform(XYZ bx, XYZ by, XYZ bz, XYZ origin)
        {
            BasisX = bx; BasisY = by; BasisZ = bz; Origin = origin;
        }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform Identity => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, XYZ.Zero);

        public static Transform CreateTranslation(XYZ translation) =>
            new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, translation);

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

        public XYZ OfVector(XYZ vec) => BasisX * vec.X + BasisY * vec.Y + BasisZ * vec.Z;

        /// <summary>this * right: applies right first, then this.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ), OfPoint(right.Origin));

        public Transform Inverse
        {
            get
            {
                double det = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
                XYZ c0 = BasisY.CrossProduct(BasisZ) / det;
                XYZ c1 = BasisZ.CrossProduct(BasisX) / det;
                XYZ c2 = BasisX.CrossProduct(BasisY) / det;
                // Rows of the inverse 3x3 are c0, c1, c2; its columns become the new basis.
                var inv = new Transform(new XYZ(c0.X, c1.X, c2.X), new XYZ(c0.Y, c1.Y, c2.Y), new XYZ(c0.Z, c1.Z, c2.Z), XYZ.Zero);
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }

        public bool IsIdentity =>
            Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX) &&
            BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
    }
}
