// Stand-in for Revit's API: Autodesk.Revit.DB.FilterCategoryRule, elements of some categories.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Elements with no category never pass.
    /// </summary>
    public class FilterCategoryRule : FilterRule
    {
        private readonly List<ElementId> _categories;

        public FilterCategoryRule(ICollection<ElementId> categories) { _categories = categories.ToList(); }

        public ICollection<ElementId> GetCategories() => _categories.ToList();

        internal override bool ElementPasses(Element element) => element?.Category != null && _categories.Contains(element.Category.Id);
    }
}
