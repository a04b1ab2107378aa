// Stand-in for Revit's API: Autodesk.Revit.DB.ElementOnPhaseStatus.
namespace Autodesk.Revit.DB
{
    public enum ElementOnPhaseStatus
    {
        None = 0,
        Past = 1,
        Existing = 2,
        Demolished = 3,
        New = 4,
        Temporary = 5,
        Future = 6,
    }
}
