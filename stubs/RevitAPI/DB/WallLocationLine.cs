// Stand-in for Revit's API: Autodesk.Revit.DB.WallLocationLine, a wall's location line; the numbers are those the
// code reads back from the WALL_KEY_REF_PARAM integer parameter.
namespace Autodesk.Revit.DB
{
    public enum WallLocationLine
    {
        WallCenterline = 0,
        CoreCenterline = 1,
        FinishFaceExterior = 2,
        FinishFaceInterior = 3,
        CoreExterior = 4,
        CoreInterior = 5
    }
}
