// Stand-in for Revit's API: Autodesk.Revit.DB.ElementIntersectsSolidFilter. Testing an element's geometry against a solid
// is Revit's own engine: no element passes (an inverted filter passes all).
namespace Autodesk.Revit.DB
{
    public class ElementIntersectsSolidFilter : ElementFilter
    {
        public ElementIntersectsSolidFilter(Solid solid, bool inverted = false) : base(inverted) { Solid = solid; }

        internal Solid Solid { get; }

        internal override bool Matches(Element element) => false;
    }
}
