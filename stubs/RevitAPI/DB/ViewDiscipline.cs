// Stand-in for Revit's API: Autodesk.Revit.DB.ViewDiscipline, a view's discipline.
namespace Autodesk.Revit.DB
{
    public enum ViewDiscipline
    {
    }
}
