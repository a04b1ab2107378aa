// Stand-in for Revit's API: Autodesk.Revit.DB.WorksetConfigurationOption.
namespace Autodesk.Revit.DB
{
    public enum WorksetConfigurationOption
    {
        OpenAllWorksets = 0,
        CloseAllWorksets = 1,
    }
}
