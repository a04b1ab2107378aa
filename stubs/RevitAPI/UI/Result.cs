// Stand-in for Revit's API: Autodesk.Revit.UI.Result, what a command or application reports back.
namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }
}
