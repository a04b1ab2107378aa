// Stand-in for Revit's API: Autodesk.Revit.DB.Location, where an element is; moved and rotated by ElementTransformUtils.
namespace Autodesk.Revit.DB
{
    public class Location
    {
        protected internal Location() { }

        /// <summary>Stand-in only: moves or rotates the location by the transform.</summary>
        internal virtual void Apply(Transform transform) { }

        internal virtual Location Copy() => (Location)MemberwiseClone();
    }
}
