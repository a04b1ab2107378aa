// Stand-in for Revit's API: Autodesk.Revit.DB.ModelUpdatesStatus.
namespace Autodesk.Revit.DB
{
    public enum ModelUpdatesStatus
    {
        CurrentWithCentral = 0,
        UpdatedInCentral = 2,
        DeletedInCentral = 4,
    }
}
