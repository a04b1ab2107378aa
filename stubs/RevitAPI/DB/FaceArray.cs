// Stand-in for Revit's API: Autodesk.Revit.DB.FaceArray.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Copies the faces once, and Size counts them.
    /// </summary>
    public class FaceArray : IEnumerable
    {
        private readonly List<Face> _faces;

        internal FaceArray(IEnumerable<Face> faces) { _faces = faces.ToList(); }

        public int Size => _faces.Count;

        public IEnumerator GetEnumerator() => _faces.GetEnumerator();
    }
}
