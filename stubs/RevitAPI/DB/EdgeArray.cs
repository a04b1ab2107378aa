// Stand-in for Revit's API: Autodesk.Revit.DB.EdgeArray.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _edges;

        internal EdgeArray(IEnumerable<Edge> edges) { _edges = edges.ToList(); }

        public IEnumerator GetEnumerator() => _edges.GetEnumerator();
    }
}
