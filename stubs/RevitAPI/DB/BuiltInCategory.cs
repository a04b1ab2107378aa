// Stand-in for Revit's API: Autodesk.Revit.DB.BuiltInCategory. Values are negative, as the code relies on;
// those the code compares as numbers (-2000011 Walls, -2000160 Rooms, -2000220 Grids, -2000240 Levels,
// -2001352 RvtLinks, -2003200 Areas, -2003600 MEPSpaces) keep those numbers.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_RoomSeparationLines = -2000066,
        OST_AreaSchemeLines = -2000079,
        OST_Columns = -2000100,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_Grids = -2000220,
        OST_Levels = -2000240,
        OST_TitleBlocks = -2000280,
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_RvtLinks = -2001352,
        OST_Toposolid = -2001400,
        OST_Areas = -2003200,
        OST_Mass = -2003400,
        OST_MEPSpaces = -2003600,
        OST_VolumeOfInterest = -2006000,
        OST_DuctCurves = -2008000,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_Sprinklers = -2008099,
        OST_ConduitFitting = -2008128,
        OST_CableTray = -2008130,
        OST_Conduit = -2008132,
    }
}
