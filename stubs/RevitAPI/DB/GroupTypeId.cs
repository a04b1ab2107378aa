// Stand-in for Revit's API: Autodesk.Revit.DB.GroupTypeId, the groups parameters are shown under.
namespace Autodesk.Revit.DB
{
    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
    }
}
