// Stand-in for Revit's API: Autodesk.Revit.DB.ShellLayerType, a side of a compound structure.
namespace Autodesk.Revit.DB
{
    public enum ShellLayerType
    {
        Exterior,
        Interior
    }
}
