// Stand-in for Revit's API: Autodesk.Revit.DB.FamilySymbol, a type of a family, with its activation state.
namespace Autodesk.Revit.DB
{
    public class FamilySymbol : ElementType
    {
        /// <summary>Symbols come with their family; a test adds one through Document.AddElement.</summary>
        public FamilySymbol(Family family)
        {
            Family = family;
            Category = family.FamilyCategory;
            FamilyName = family.Name;
        }

        public Family Family { get; }
        public bool IsActive { get; private set; }

        public void Activate() => IsActive = true;
    }
}
