// Stand-in for Revit's API: Autodesk.Revit.DB.SpatialElementTag, the base of room, area and space tags: head position and leader.
namespace Autodesk.Revit.DB
{
    public class SpatialElementTag : Element
    {
        protected internal SpatialElementTag() { }

        public XYZ TagHeadPosition { get; set; }
        public bool HasLeader { get; set; }
        public XYZ LeaderEnd { get; set; }
        public XYZ LeaderElbow { get; set; }
    }
}
