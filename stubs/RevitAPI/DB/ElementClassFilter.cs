// Stand-in for Revit's API: Autodesk.Revit.DB.ElementClassFilter, elements of a class or its subclasses.
namespace Autodesk.Revit.DB
{
    public class ElementClassFilter : ElementFilter
    {
        public ElementClassFilter(Type type, bool inverted = false) : base(inverted) { ElementType = type; }

        public Type ElementType { get; }

        internal override bool Matches(Element element) => ElementType.IsInstanceOfType(element);
    }
}
