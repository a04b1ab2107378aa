// Stand-in for Revit's API: Autodesk.Revit.DB.Document, holding its elements in memory.
// Reading or saving .rvt files is Revit's own engine and is not done here.
namespace Autodesk.Revit.DB
{
    public class Document : IDisposable
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 1;

        public Document() { }

        /// <summary>Stand-in only: gives the element an id in this document and keeps it.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            _elements[element.Id.Value] = element;
            return element;
        }

        /// <summary>Stand-in only: every element the document holds, in creation order.</summary>
        public IEnumerable<Element> AllElements => _elements.Values;

        internal bool Contains(ElementId id) => id != null && _elements.ContainsKey(id.Value);

        internal bool RemoveElement(ElementId id) => id != null && _elements.Remove(id.Value);

        public Element? GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        public string Title { get; set; } = string.Empty;
        public string PathName { get; set; } = string.Empty;

        public void Dispose() { }
    }
}
