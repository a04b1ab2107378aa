// Stand-in for Revit's API: Autodesk.Revit.DB.FilterElement, the base of view filters.
namespace Autodesk.Revit.DB
{
    public class FilterElement : Element
    {
        protected internal FilterElement() { }

        /// <summary>Filter names are unique in a document, as in Revit.</summary>
        internal static void CheckNameUnique(Document document, string name)
        {
            if (string.IsNullOrEmpty(name) || document.AllElements.OfType<FilterElement>().Any(f => f.Name == name))
                throw new ArgumentException("The name is empty or already used by another filter.");
        }
    }
}
