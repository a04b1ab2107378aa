// Stand-in for Revit's API: Autodesk.Revit.DB.CurveArrArray, a list of curve arrays (e.g. a sketch's profile loops).
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class CurveArrArray : IEnumerable
    {
        private readonly List<CurveArray> _arrays = new List<CurveArray>();

        public CurveArrArray() { }

        public int Size => _arrays.Count;
        public bool IsEmpty => _arrays.Count == 0;
        public void Append(CurveArray curveArray) => _arrays.Add(curveArray);
        public CurveArray get_Item(int index) => _arrays[index];

        public IEnumerator GetEnumerator() => _arrays.GetEnumerator();
    }
}
