// Stand-in for Revit's API: Autodesk.Revit.DB.CurveArrArray, a list of curve arrays (e.g. a sketch's profile loops).
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class CurveArrArray : IEnumerable
    {
        private readonly List<CurveArray> _arrays = new List<CurveArray>();

        internal CurveArrArray() { }

        internal void Append(CurveArray curveArray) => _arrays.Add(curveArray);

        public IEnumerator GetEnumerator() => _arrays.GetEnumerator();
    }
}
