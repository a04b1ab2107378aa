// Stand-in for Revit's API: Autodesk.Revit.DB.RevolvedFace. Only Revit's own geometry engine makes these; the stand-in never does.
namespace Autodesk.Revit.DB
{
    public class RevolvedFace : Face
    {
        private RevolvedFace() : base(Array.Empty<CurveLoop>()) { }

        public override double Area => 0;
    }
}
