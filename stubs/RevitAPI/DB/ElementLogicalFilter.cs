// Stand-in for Revit's API: Autodesk.Revit.DB.ElementLogicalFilter, the base of LogicalAndFilter and LogicalOrFilter.
namespace Autodesk.Revit.DB
{
    public abstract class ElementLogicalFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;

        protected ElementLogicalFilter(IList<ElementFilter> filters) : base(false) { _filters = filters.ToList(); }

        public IList<ElementFilter> GetFilters() => _filters.ToList();

        internal IEnumerable<ElementFilter> Filters => _filters;
    }
}
