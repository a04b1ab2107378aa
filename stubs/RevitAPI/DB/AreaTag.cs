// Stand-in for Revit's API: Autodesk.Revit.DB.AreaTag, an area tag.
namespace Autodesk.Revit.DB
{
    public class AreaTag : SpatialElementTag
    {
        /// <summary>Tags are placed in Revit; a test adds one through Document.AddElement.</summary>
        public AreaTag(SpatialElement area) { Area = area; }

        public SpatialElement Area { get; }

        protected internal override bool DependsOn(ElementId id) => base.DependsOn(id) || Area?.Id == id;
    }
}
