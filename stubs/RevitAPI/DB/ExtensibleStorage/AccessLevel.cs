// Stand-in for Revit's API: Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public = 1,
        Vendor = 2,
        Application = 3,
    }
}
