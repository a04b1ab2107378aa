// Stand-in for Revit's API: Autodesk.Revit.DB.ElementIdSetFilter, elements whose ids are in a set.
namespace Autodesk.Revit.DB
{
    public class ElementIdSetFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _ids;

        public ElementIdSetFilter(ICollection<ElementId> ids) : base(false) { _ids = new HashSet<ElementId>(ids); }

        internal override bool Matches(Element element) => _ids.Contains(element.Id);
    }
}
