// Stand-in for Revit's API: Autodesk.Revit.DB.ElementType, the base of element types (wall types, family symbols...).
namespace Autodesk.Revit.DB
{
    public class ElementType : Element
    {
        protected internal ElementType() { }

        /// <summary>Set by the kinds that have a family (a family symbol's family name, "Basic Wall"...).</summary>
        public virtual string FamilyName { get; set; } = string.Empty;

        /// <summary>A copy of this type with its parameter values, under a new name that no other type of its class has.</summary>
        public virtual ElementType Duplicate(string name)
        {
            if (Document.AllElements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.FamilyName == FamilyName && t.Name == name))
                throw new ArgumentException("The name is already in use.", nameof(name));
            var copy = (ElementType)CopyElement();
            copy.Name = name;
            return Document.AddElement(copy);
        }
    }
}
