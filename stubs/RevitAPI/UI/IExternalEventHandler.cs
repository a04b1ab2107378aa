// Stand-in for Revit's API: Autodesk.Revit.UI.IExternalEventHandler, the work an ExternalEvent runs.
namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }
}
