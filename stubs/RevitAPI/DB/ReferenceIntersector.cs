// Stand-in for Revit's API: Autodesk.Revit.DB.ReferenceIntersector. Ray casting against model geometry is Revit's own engine:
// Find returns no hit.
namespace Autodesk.Revit.DB
{
    public class ReferenceIntersector
    {
        public ReferenceIntersector(View3D view3d) { }

        public bool FindReferencesInRevitLinks { get; set; }
        public FindReferenceTarget TargetType { get; set; }

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction) => new List<ReferenceWithContext>();
    }
}
