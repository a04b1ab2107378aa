// Stand-in for Revit's API: Autodesk.Revit.DB.ElementMulticategoryFilter, elements of any of several categories.
namespace Autodesk.Revit.DB
{
    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _ids;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted = false)
            : this(categories.Select(c => new ElementId((long)c)).ToList(), inverted) { }

        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted = false) : base(inverted)
        {
            _ids = new HashSet<ElementId>(categoryIds);
        }

        public ICollection<ElementId> GetCategoryIds() => _ids.ToList();

        internal override bool Matches(Element element) => element.Category != null && _ids.Contains(element.Category.Id);
    }
}
