// Stand-in for Revit's API: Autodesk.Revit.DB.WallUtils, whether a wall may join at each end (kept on the wall).
namespace Autodesk.Revit.DB
{
    public static class WallUtils
    {
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => wall.JoinAllowedAtEnd[end];
        public static void DisallowWallJoinAtEnd(Wall wall, int end) => wall.JoinAllowedAtEnd[end] = false;
    }
}
