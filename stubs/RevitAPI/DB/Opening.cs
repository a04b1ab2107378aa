// Stand-in for Revit's API: Autodesk.Revit.DB.Opening, an opening in a host: a rectangle in a wall or a boundary in a floor or ceiling.
namespace Autodesk.Revit.DB
{
    public class Opening : Element
    {
        protected internal Opening() { }

        /// <summary>Stand-in only: Document.Create.NewOpening(wall, corner, corner).</summary>
        internal static Opening MakeRect(Document document, Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            var opening = new Opening { Host = wall, IsRectBoundary = true, BoundaryRect = new List<XYZ> { pntStart, pntEnd }, LevelId = wall.LevelId };
            return document.AddElement(opening);
        }

        /// <summary>Stand-in only: Document.Create.NewOpening(host, profile, perpendicular).</summary>
        internal static Opening MakeFromCurves(Document document, Element hostElement, CurveArray profile)
        {
            var opening = new Opening { Host = hostElement, BoundaryCurves = profile, LevelId = hostElement.LevelId };
            return document.AddElement(opening);
        }

        public Element Host { get; private set; }
        public bool IsRectBoundary { get; private set; }
        public IList<XYZ> BoundaryRect { get; internal set; }
        public CurveArray BoundaryCurves { get; private set; }

        protected internal override bool DependsOn(ElementId id) => base.DependsOn(id) || Host?.Id == id;
    }
}
