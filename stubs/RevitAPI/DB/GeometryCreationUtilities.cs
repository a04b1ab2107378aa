// Stand-in for Revit's API: Autodesk.Revit.DB.GeometryCreationUtilities. Extrusions become prisms that keep their profile and
// height (see Solid); the solid options only name a material and style, which the stand-in does not draw.
namespace Autodesk.Revit.DB
{
    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops.Count == 0 || profileLoops.Any(l => l.IsOpen() || !l.IsPlanar()))
                throw new ArgumentException("The profile loops must be closed and planar.");
            if (extrusionDist <= 0) throw new ArgumentException("The extrusion distance must be positive.");
            return Solid.Prism(profileLoops, extrusionDir.Normalize() * extrusionDist);
        }

        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options) =>
            CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist);
    }
}
