// Stand-in for Revit's API: Autodesk.Revit.DB.BoundingBoxXYZ, a box given by Min/Max in the coordinates of its Transform.
namespace Autodesk.Revit.DB
{
    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }

        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }
}
