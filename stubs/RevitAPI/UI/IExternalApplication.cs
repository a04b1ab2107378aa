// Stand-in for Revit's API: Autodesk.Revit.UI.IExternalApplication, the add-in's entry point.
namespace Autodesk.Revit.UI
{
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }
}
