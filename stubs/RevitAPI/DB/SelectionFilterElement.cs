// Stand-in for Revit's API: Autodesk.Revit.DB.SelectionFilterElement, a view filter on a fixed set of elements.
namespace Autodesk.Revit.DB
{
    public class SelectionFilterElement : FilterElement
    {
        private HashSet<ElementId> _ids = new HashSet<ElementId>();

        protected internal SelectionFilterElement() { }

        public static SelectionFilterElement Create(Document document, string name)
        {
            CheckNameUnique(document, name);
            return document.AddElement(new SelectionFilterElement { Name = name });
        }

        public ICollection<ElementId> GetElementIds() => new HashSet<ElementId>(_ids);
        public void SetElementIds(ICollection<ElementId> idsToSet) => _ids = new HashSet<ElementId>(idsToSet);

        protected internal override Element CopyElement()
        {
            var copy = (SelectionFilterElement)base.CopyElement();
            copy._ids = new HashSet<ElementId>(_ids);
            return copy;
        }
    }
}
