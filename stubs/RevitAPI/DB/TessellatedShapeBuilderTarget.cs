// Stand-in for Revit's API: Autodesk.Revit.DB.TessellatedShapeBuilderTarget.
namespace Autodesk.Revit.DB
{
    public enum TessellatedShapeBuilderTarget
    {
        AnyGeometry = 0,
    }
}
