// Stand-in for Revit's API: Autodesk.Revit.DB.Binding, how a parameter is bound to categories.
namespace Autodesk.Revit.DB
{
    public abstract class Binding
    {
    }
}
