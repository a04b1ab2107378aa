// Stand-in for Revit's API: Autodesk.Revit.DB.ParameterSet, the parameters of an element (Element.Parameters).
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items;

        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
