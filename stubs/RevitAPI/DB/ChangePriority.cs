// Stand-in for Revit's API: Autodesk.Revit.DB.ChangePriority, the order in which updaters run.
namespace Autodesk.Revit.DB
{
    public enum ChangePriority
    {
        Views = 9,
        Annotations = 11,
        Connections = 13,
    }
}
