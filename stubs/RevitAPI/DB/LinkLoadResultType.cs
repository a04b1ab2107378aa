// Stand-in for Revit's API: Autodesk.Revit.DB.LinkLoadResultType, the outcome of loading a link.
namespace Autodesk.Revit.DB
{
    public enum LinkLoadResultType
    {
        LinkLoaded
    }
}
