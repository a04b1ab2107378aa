namespace CheckBoxSelection;

using System.Collections.Generic;
using Autodesk.Revit.DB;

internal static class WallSideFaces
{
    /// <summary>Detect whether wall has an openning</summary>
    public static bool HasMultipleEdgeLoops(Wall wall)
    {
        try
        {
            Face face = GetInteriorSideFace(wall);
            if (face == null) return false;

            System.Collections.Generic.IList<Autodesk.Revit.DB.CurveLoop> loops = face.GetEdgesAsCurveLoops();
            if (loops == null || loops.Count == 0) return false;

            return loops.Count > 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Extracts the exterior (outside) face of a wall.
    /// </summary>
    public static Face GetInteriorSideFace(Wall wall)
    {
        System.Collections.Generic.IList<Autodesk.Revit.DB.Reference> refs =
            Autodesk.Revit.DB.HostObjectUtils.GetSideFaces(wall, Autodesk.Revit.DB.ShellLayerType.Exterior);
        if (refs == null || refs.Count == 0) return null;
        return wall.GetGeometryObjectFromReference(refs[0]) as Face;
    }

    /// <summary>
    /// Extracts the interior (inside) face of a wall.
    /// </summary>
    public static Face GetExteriorSideFace(Wall wall)
    {
        System.Collections.Generic.IList<Autodesk.Revit.DB.Reference> refs =
            Autodesk.Revit.DB.HostObjectUtils.GetSideFaces(wall, Autodesk.Revit.DB.ShellLayerType.Interior);
        if (refs == null || refs.Count == 0) return null;
        return wall.GetGeometryObjectFromReference(refs[0]) as Face;
    }

    /// <summary>
    /// Returns the exterior face unless the interior face has more edge-loops,
    /// in which case the interior face is returned.
    /// </summary>
    public static Face GetSmallerSideFace(Wall wall)
    {
        Face exterior = GetInteriorSideFace(wall);
        Face interior = GetExteriorSideFace(wall);
        // A tie, or a count of 0 on both faces, returns the ShellLayerType.Exterior face.
        return CountEdgeLoops(interior) <= CountEdgeLoops(exterior) ? exterior : interior;
    }

    /// <summary>Count edge-loops on a face (0 = unknown/error).</summary>
    internal static int CountEdgeLoops(Face face)
    {
        try { return face?.GetEdgesAsCurveLoops()?.Count ?? 0; }
        catch { return 0; }
    }
}
