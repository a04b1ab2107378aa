// Stand-in for Revit's API: Autodesk.Revit.DB.Events.DocumentChangedEventArgs, what a committed transaction changed.
namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document _document;
        private readonly List<ElementId> _added, _deleted, _modified;

        internal DocumentChangedEventArgs(Document document, List<ElementId> added, List<ElementId> deleted, List<ElementId> modified)
        {
            _document = document;
            _added = added;
            _deleted = deleted;
            _modified = modified;
        }

        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
    }
}
