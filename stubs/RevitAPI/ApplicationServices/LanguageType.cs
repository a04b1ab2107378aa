// Stand-in for Revit's API: Autodesk.Revit.ApplicationServices.LanguageType.
namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        English_USA = 0,
        Japanese = 6,
    }
}
