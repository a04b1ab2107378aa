// Stand-in for Revit's API: Autodesk.Revit.DB.Floor, a floor with its type, level and boundary sketch.
namespace Autodesk.Revit.DB
{
    public class Floor : HostObject
    {
        protected internal Floor() { }

        /// <summary>Makes the floor and its sketch from the boundary loops.</summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            var floor = new Floor { TypeId = floorTypeId, LevelId = levelId, Category = Category.GetCategory(document, BuiltInCategory.OST_Floors) };
            floor.Name = document.GetElement(floorTypeId)?.Name ?? string.Empty;
            floor.AddBuiltIn(BuiltInParameter.LEVEL_PARAM, levelId);
            floor.AddBuiltIn(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0);
            document.AddElement(floor);
            Sketch.CreateFromLoops(document, floor.Id, profile);
            return floor;
        }

        public FloorType FloorType => Document?.GetElement(GetTypeId()) as FloorType;

        /// <summary>The span direction in radians from the project's x axis.</summary>
        public double SpanDirectionAngle { get; set; }
    }
}
