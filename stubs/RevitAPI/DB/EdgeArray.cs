// Stand-in for Revit's API: Autodesk.Revit.DB.EdgeArray.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _edges;

        internal EdgeArray(IEnumerable<Edge> edges) { _edges = edges.ToList(); }

        public int Size => _edges.Count;
        public bool IsEmpty => _edges.Count == 0;
        public Edge get_Item(int index) => _edges[index];

        public IEnumerator GetEnumerator() => _edges.GetEnumerator();
    }
}
