// Stand-in for Revit's API: Autodesk.Revit.DB.DetachFromCentralOption.
namespace Autodesk.Revit.DB
{
    public enum DetachFromCentralOption
    {
        DoNotDetach = 0,
        DetachAndPreserveWorksets = 1,
        DetachAndDiscardWorksets = 3,
    }
}
