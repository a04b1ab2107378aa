// Stand-in for Revit's API: Autodesk.Revit.DB.LogicalOrFilter, elements that pass any filter.
namespace Autodesk.Revit.DB
{
    public class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }

        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : base(new List<ElementFilter> { filter1, filter2 }) { }

        internal override bool Matches(Element element) => Filters.Any(f => f.PassesFilter(element));
    }
}
