// Stand-in for Revit's API: Autodesk.Revit.DB.CylindricalFace, a face lying on a cylinder (the side of an extruded arc).
namespace Autodesk.Revit.DB
{
    public class CylindricalFace : Face
    {
        private readonly double _area;
        private readonly XYZ _radiusX;
        private readonly XYZ _radiusY;

        internal CylindricalFace(XYZ axis, XYZ radiusX, XYZ radiusY, double area, IEnumerable<CurveLoop> loops) : base(loops)
        {
            Axis = axis; _radiusX = radiusX; _radiusY = radiusY; _area = area;
        }

        public XYZ Axis { get; }
        /// <summary>The two radius vectors of the cylinder's frame (length = radius).</summary>
        public XYZ get_Radius(int index) => index == 0 ? _radiusX : index == 1 ? _radiusY : throw new ArgumentOutOfRangeException(nameof(index));
        public override double Area => _area;
    }
}
