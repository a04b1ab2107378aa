// Stand-in for Revit's API: Autodesk.Revit.UI.IExternalCommandAvailability, whether a command's button is enabled.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }
}
