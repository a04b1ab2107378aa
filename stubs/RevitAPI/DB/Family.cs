// Stand-in for Revit's API: Autodesk.Revit.DB.Family, a loaded family; its symbols are the FamilySymbols made for it.
// Loading a family file is Revit's own engine: a test adds a family through Document.AddElement.
namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        public Family() { }

        public Category FamilyCategory { get; set; }
        public ElementId FamilyCategoryId => FamilyCategory?.Id ?? ElementId.InvalidElementId;
        public bool IsInPlace { get; set; }
        public bool IsEditable { get; set; } = true;

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.AllElements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }
}
