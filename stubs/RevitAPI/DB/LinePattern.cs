// Stand-in for Revit's API: Autodesk.Revit.DB.LinePattern, a named list of dash, space and dot segments.
namespace Autodesk.Revit.DB
{
    public class LinePattern
    {
        private readonly List<LinePatternSegment> _segments = new List<LinePatternSegment>();

        public LinePattern(string name) { Name = name; }

        public string Name { get; }

        public IList<LinePatternSegment> GetSegments() => new List<LinePatternSegment>(_segments);

        public void SetSegments(IList<LinePatternSegment> segments)
        {
            _segments.Clear();
            _segments.AddRange(segments);
        }
    }
}
