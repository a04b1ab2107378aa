// Stand-in for Revit's API: Autodesk.Revit.DB.Structure.StructuralType, the structural type of a family instance.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural,
        Beam,
        Column,
        Footing
    }
}
