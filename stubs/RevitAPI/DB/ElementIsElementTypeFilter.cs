// Stand-in for Revit's API: Autodesk.Revit.DB.ElementIsElementTypeFilter, element types (or, inverted, everything else).
namespace Autodesk.Revit.DB
{
    public class ElementIsElementTypeFilter : ElementFilter
    {
        public ElementIsElementTypeFilter(bool inverted = false) : base(inverted) { }

        internal override bool Matches(Element element) => element is ElementType;
    }
}
