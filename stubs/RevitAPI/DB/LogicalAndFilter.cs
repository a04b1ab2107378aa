// Stand-in for Revit's API: Autodesk.Revit.DB.LogicalAndFilter, elements that pass every filter.
namespace Autodesk.Revit.DB
{
    public class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }

        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : base(new List<ElementFilter> { filter1, filter2 }) { }

        internal override bool Matches(Element element) => Filters.All(f => f.PassesFilter(element));
    }
}
