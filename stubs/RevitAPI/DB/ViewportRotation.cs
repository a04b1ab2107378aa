// Stand-in for Revit's API: Autodesk.Revit.DB.ViewportRotation, a viewport's rotation on its sheet (stored as an int by the code).
namespace Autodesk.Revit.DB
{
    public enum ViewportRotation
    {
        None = 0,
        Clockwise = 1,
        Counterclockwise = 2
    }
}
