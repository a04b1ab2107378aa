// Stand-in for Revit's API: Autodesk.Revit.DB.TessellatedShapeBuilderFallback.
namespace Autodesk.Revit.DB
{
    public enum TessellatedShapeBuilderFallback
    {
        Mesh = 0,
    }
}
