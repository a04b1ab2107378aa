// Stand-in for Revit's API: Autodesk.Revit.DB.ExternalFileReferenceType.
namespace Autodesk.Revit.DB
{
    public enum ExternalFileReferenceType
    {
        CADLink = 0,
        RevitLink = 4,
    }
}
