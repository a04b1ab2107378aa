// Stand-in for Revit's API: Autodesk.Revit.DB.Structure.StructuralSections.StructuralSection. The code only imports this namespace (no member is called);
// the type is here so that the namespace exists.
namespace Autodesk.Revit.DB.Structure.StructuralSections
{
    public class StructuralSection
    {
    }
}
