// Stand-in for Revit's API: Autodesk.Revit.UI.IExternalCommand, a command that a ribbon button runs.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }
}
