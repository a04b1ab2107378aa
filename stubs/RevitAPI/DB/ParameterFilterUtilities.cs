// Stand-in for Revit's API: Autodesk.Revit.DB.ParameterFilterUtilities: the parameters that every element of the given categories has.
namespace Autodesk.Revit.DB
{
    public static class ParameterFilterUtilities
    {
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document document, ICollection<ElementId> categories)
        {
            HashSet<ElementId> common = null;
            // The parameters here come from the elements now in the document, so a category with
            // no elements yields nothing, unlike Revit.
            foreach (var e in document.AllElements.Where(e => e.Category != null && categories.Contains(e.Category.Id)))
            {
                var ids = new HashSet<ElementId>(e.ParameterList.Select(p => p.Id).Where(id => id != ElementId.InvalidElementId));
                if (common == null) common = ids;
                else common.IntersectWith(ids);
            }
            return common?.ToList() ?? new List<ElementId>();
        }
    }
}
