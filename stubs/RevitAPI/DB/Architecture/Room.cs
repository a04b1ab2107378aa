// Stand-in for Revit's API: Autodesk.Revit.DB.Architecture.Room, a room. Its boundary is computed by Revit's own engine;
// here a point is in the room when it lies in the room's bounding box.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        /// <summary>Rooms are placed in Revit; a test adds one through Document.AddElement.</summary>
        public Room() { }

        public bool IsPointInRoom(XYZ point)
        {
            var box = get_BoundingBox(null);
            return box != null
                && point.X >= box.Min.X && point.X <= box.Max.X
                && point.Y >= box.Min.Y && point.Y <= box.Max.Y
                && point.Z >= box.Min.Z && point.Z <= box.Max.Z;
        }
    }
}
