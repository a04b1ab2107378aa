// Stand-in for Revit's API: Autodesk.Revit.DB.LeaderEndCondition, whether a tag's leader end is attached or free.
namespace Autodesk.Revit.DB
{
    public enum LeaderEndCondition
    {
        Attached,
        Free
    }
}
