// Stand-in for Revit's API: Autodesk.Revit.DB.Architecture.RoomTag, a room tag.
namespace Autodesk.Revit.DB.Architecture
{
    public class RoomTag : SpatialElementTag
    {
        /// <summary>Tags are placed in Revit; a test adds one through Document.AddElement.</summary>
        public RoomTag(Room room) { Room = room; }

        public Room Room { get; }

        protected internal override bool DependsOn(ElementId id) => base.DependsOn(id) || Room?.Id == id;
    }
}
