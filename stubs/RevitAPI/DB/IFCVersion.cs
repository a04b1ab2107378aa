// Stand-in for Revit's API: Autodesk.Revit.DB.IFCVersion, an IFC schema version.
namespace Autodesk.Revit.DB
{
    public enum IFCVersion
    {
        Default,
        IFC2x3,
        IFC4
    }
}
