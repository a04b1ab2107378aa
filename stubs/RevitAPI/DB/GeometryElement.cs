// Stand-in for Revit's API: Autodesk.Revit.DB.GeometryElement, a set of geometry objects.
// Extracting an element's geometry is Revit's own engine: the stand-in never fills one from an element (get_Geometry gives null or an empty set).
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        /// <summary>Stand-in only: an empty set, what extraction gives here.</summary>
        internal static GeometryElement Empty() => new GeometryElement(Array.Empty<GeometryObject>());

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
