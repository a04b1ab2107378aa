// Stand-in for Revit's API: Autodesk.Revit.DB.Structure.StructuralWallUsage, a wall's structural usage.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralWallUsage
    {
        NonBearing,
        Bearing
    }
}
