// Stand-in for Revit's API: Autodesk.Revit.DB.ViewDuplicateOption, how View.Duplicate copies a view.
namespace Autodesk.Revit.DB
{
    public enum ViewDuplicateOption
    {
        Duplicate,
        AsDependent,
        WithDetailing
    }
}
