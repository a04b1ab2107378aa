// Stand-in for Revit's API: Autodesk.Revit.DB.DatumEnds, an end of a datum line.
namespace Autodesk.Revit.DB
{
    public enum DatumEnds
    {
        End0,
        End1
    }
}
