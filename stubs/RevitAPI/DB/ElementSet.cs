// Stand-in for Revit's API: Autodesk.Revit.DB.ElementSet, a set of elements (an external command's elements argument).
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        public bool Insert(Element element)
        {
            if (_items.Contains(element)) return false;
            _items.Add(element);
            return true;
        }

        public bool Contains(Element element) => _items.Contains(element);
        public void Clear() => _items.Clear();

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
