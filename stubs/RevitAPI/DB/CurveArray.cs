// Stand-in for Revit's API: Autodesk.Revit.DB.CurveArray, a list of curves.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Curves are enumerated in the order appended.
    /// </summary>
    public class CurveArray : IEnumerable
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public CurveArray() { }

        public int Size => _curves.Count;
        public bool IsEmpty => _curves.Count == 0;
        public void Append(Curve curve) => _curves.Add(curve);

        public IEnumerator GetEnumerator() => _curves.GetEnumerator();
    }
}
