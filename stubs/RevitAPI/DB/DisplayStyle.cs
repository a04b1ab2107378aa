// Stand-in for Revit's API: Autodesk.Revit.DB.DisplayStyle, a view's display style.
namespace Autodesk.Revit.DB
{
    public enum DisplayStyle
    {
        Undefined,
        ShadingWithEdges
    }
}
