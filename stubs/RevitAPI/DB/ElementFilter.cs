// Stand-in for Revit's API: Autodesk.Revit.DB.ElementFilter, the base of the filters a FilteredElementCollector applies.
namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        protected ElementFilter(bool inverted) { Inverted = inverted; }

        public bool Inverted { get; }

        public bool PassesFilter(Element element) => element != null && Matches(element) != Inverted;

        public bool PassesFilter(Document document, ElementId elementId) => PassesFilter(document.GetElement(elementId));

        /// <summary>Stand-in only: whether the element matches, before inversion.</summary>
        internal abstract bool Matches(Element element);
    }
}
