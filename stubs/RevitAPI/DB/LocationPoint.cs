// Stand-in for Revit's API: Autodesk.Revit.DB.LocationPoint, a point location with a rotation about the Z axis.
namespace Autodesk.Revit.DB
{
    public class LocationPoint : Location
    {
        /// <summary>Stand-in only: made by creation calls, or by a test for an element only Revit places.</summary>
        public LocationPoint(XYZ point, double rotation = 0.0)
        {
            Point = point;
            Rotation = rotation;
        }

        public XYZ Point { get; set; }
        public double Rotation { get; private set; }

        internal override void Apply(Transform transform)
        {
            Point = transform.OfPoint(Point);
            var x = transform.OfVector(new XYZ(Math.Cos(Rotation), Math.Sin(Rotation), 0));
            Rotation = Math.Atan2(x.Y, x.X);
        }
    }
}
