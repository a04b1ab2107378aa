// Stand-in for Revit's API: Autodesk.Revit.DB.FindReferenceTarget.
namespace Autodesk.Revit.DB
{
    public enum FindReferenceTarget
    {
        Face = 2,
    }
}
