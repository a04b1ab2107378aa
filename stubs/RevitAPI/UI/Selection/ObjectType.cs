// Stand-in for Revit's API: Autodesk.Revit.UI.Selection.ObjectType, what a pick selects.
namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Element = 1,
        LinkedElement = 2
    }
}
