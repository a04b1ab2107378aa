// Stand-in for Revit's API: Autodesk.Revit.DB.LinePatternSegment, a segment of a line pattern.
namespace Autodesk.Revit.DB
{
    public class LinePatternSegment
    {
        public LinePatternSegment(LinePatternSegmentType type, double length)
        {
            Type = type;
            Length = length;
        }

        public LinePatternSegmentType Type { get; }
        public double Length { get; }
    }
}
