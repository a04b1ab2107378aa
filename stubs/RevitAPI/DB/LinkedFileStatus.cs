// Stand-in for Revit's API: Autodesk.Revit.DB.LinkedFileStatus, the state of a linked file.
namespace Autodesk.Revit.DB
{
    public enum LinkedFileStatus
    {
        Loaded,
        NotFound,
        Unloaded
    }
}
