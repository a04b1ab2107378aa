// Stand-in for Revit's API: Autodesk.Revit.UI.ContextualHelpType.
namespace Autodesk.Revit.UI
{
    public enum ContextualHelpType
    {
        Url = 1
    }
}
