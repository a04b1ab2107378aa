// Stand-in for Revit's API: Autodesk.Revit.DB.Mechanical.SpaceTag, a space tag.
namespace Autodesk.Revit.DB.Mechanical
{
    public class SpaceTag : SpatialElementTag
    {
        /// <summary>Tags are placed in Revit; a test adds one through Document.AddElement.</summary>
        public SpaceTag(Space space) { Space = space; }

        public Space Space { get; }

        protected internal override bool DependsOn(ElementId id) => base.DependsOn(id) || Space?.Id == id;
    }
}
