// Stand-in for Revit's API: Autodesk.Revit.DB.SectionType, a section of a table.
namespace Autodesk.Revit.DB
{
    public enum SectionType
    {
        Header,
        Body
    }
}
