// Stand-in for Revit's API: Autodesk.Revit.DB.ReferenceWithContext, a hit of a ReferenceIntersector ray.
namespace Autodesk.Revit.DB
{
    public class ReferenceWithContext
    {
        private readonly Reference _reference;

        internal ReferenceWithContext(Reference reference, double proximity) { _reference = reference; Proximity = proximity; }

        public double Proximity { get; }
        public Reference GetReference() => _reference;
    }
}
