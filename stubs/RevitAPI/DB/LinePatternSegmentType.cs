// Stand-in for Revit's API: Autodesk.Revit.DB.LinePatternSegmentType, the kind of a line pattern segment.
namespace Autodesk.Revit.DB
{
    public enum LinePatternSegmentType
    {
        Dash,
        Space,
        Dot
    }
}
