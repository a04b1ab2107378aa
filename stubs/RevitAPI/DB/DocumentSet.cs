// Stand-in for Revit's API: Autodesk.Revit.DB.DocumentSet, the documents open in the session.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class DocumentSet : IEnumerable
    {
        private readonly List<Document> _items;

        internal DocumentSet(IEnumerable<Document> items) { _items = items.ToList(); }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Document item) => _items.Contains(item);

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
