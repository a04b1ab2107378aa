// Stand-in for Revit's API: Autodesk.Revit.DB.ImportUnit, the unit of an imported CAD file.
namespace Autodesk.Revit.DB
{
    public enum ImportUnit
    {
        Default,
        Foot,
        Inch,
        Meter,
        Decimeter,
        Centimeter,
        Millimeter
    }
}
