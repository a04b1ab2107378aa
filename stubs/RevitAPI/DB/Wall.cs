// Stand-in for Revit's API: Autodesk.Revit.DB.Wall, a wall with its location curve, type, level, height parameters,
// flip state, join flags at its ends and profile sketch. Its geometry is Revit's own engine and is not made here.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class Wall : HostObject
    {
        internal bool[] JoinAllowedAtEnd = { true, true };

        protected internal Wall() { }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            var wall = new Wall
            {
                TypeId = wallTypeId,
                LevelId = levelId,
                Location = new LocationCurve(curve),
                Flipped = flip,
                StructuralUsage = structural ? StructuralWallUsage.Bearing : StructuralWallUsage.NonBearing,
                Category = Category.GetCategory(document, BuiltInCategory.OST_Walls)
            };
            wall.Name = document.GetElement(wallTypeId)?.Name ?? string.Empty;
            wall.AddBuiltIn(BuiltInParameter.WALL_BASE_CONSTRAINT, levelId);
            wall.AddBuiltIn(BuiltInParameter.WALL_BASE_OFFSET, offset);
            wall.AddBuiltIn(BuiltInParameter.WALL_HEIGHT_TYPE, ElementId.InvalidElementId);
            wall.AddBuiltIn(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            wall.AddBuiltIn(BuiltInParameter.WALL_TOP_OFFSET, 0.0);
            wall.AddBuiltIn(BuiltInParameter.WALL_KEY_REF_PARAM, (int)WallLocationLine.WallCenterline);
            wall.AddBuiltIn(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, structural ? 1 : 0);
            return document.AddElement(wall);
        }

        public WallType WallType => Document?.GetElement(GetTypeId()) as WallType;
        public double Width => WallType?.Width ?? 0.0;
        public bool Flipped { get; private set; }
        public StructuralWallUsage StructuralUsage { get; private set; }
        public ElementId SketchId { get; private set; } = ElementId.InvalidElementId;
        /// <summary>Stacked walls are made in Revit's UI; a test can mark a member.</summary>
        public bool IsStackedWallMember { get; set; }

        /// <summary>The exterior side: left of the location line's direction, the other side when flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                var curve = ((LocationCurve)Location).Curve;
                var side = XYZ.BasisZ.CrossProduct(curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
                return Flipped ? side.Negate() : side;
            }
        }

        public bool CanHaveProfileSketch() =>
            SketchId == ElementId.InvalidElementId && WallType?.Kind == WallKind.Basic && (Location as LocationCurve)?.Curve is Line;

        /// <summary>Makes the wall's elevation sketch: a rectangle on the wall's vertical plane from its base to its height.</summary>
        public Sketch CreateProfileSketch()
        {
            if (!CanHaveProfileSketch()) throw new InvalidOperationException("The wall cannot have a profile sketch.");
            var line = (Line)((LocationCurve)Location).Curve;
            double baseZ = (Document.GetElement(LevelId) as Level)?.Elevation ?? 0.0;
            baseZ += get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0.0;
            double topZ = baseZ + (get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0.0);
            XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
            var p0 = new XYZ(a.X, a.Y, baseZ);
            var p1 = new XYZ(b.X, b.Y, baseZ);
            var p2 = new XYZ(b.X, b.Y, topZ);
            var p3 = new XYZ(a.X, a.Y, topZ);
            var plane = Plane.CreateByNormalAndOrigin((p1 - p0).CrossProduct(p2 - p1).Normalize(), p0);
            var sketch = Sketch.Create(Document, Id, plane, new[] { Line.CreateBound(p0, p1), Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p0) });
            SketchId = sketch.Id;
            return sketch;
        }

        protected internal override Element CopyElement()
        {
            var copy = (Wall)base.CopyElement();
            copy.JoinAllowedAtEnd = (bool[])JoinAllowedAtEnd.Clone();
            copy.SketchId = ElementId.InvalidElementId;
            return copy;
        }
    }
}
