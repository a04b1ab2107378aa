// Stand-in for Revit's API: Autodesk.Revit.DB.ViewType, the kind of a view.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined,
        FloorPlan,
        EngineeringPlan,
        AreaPlan,
        CeilingPlan,
        Elevation,
        Section,
        Detail,
        ThreeD,
        Schedule,
        DraftingView,
        DrawingSheet,
        Legend
    }
}
