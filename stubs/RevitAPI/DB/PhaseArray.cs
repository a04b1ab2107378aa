// Stand-in for Revit's API: Autodesk.Revit.DB.PhaseArray, a document's phases in order.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class PhaseArray : IEnumerable
    {
        private readonly List<Phase> _items;

        internal PhaseArray(IEnumerable<Phase> items) { _items = items.ToList(); }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
