// Stand-in for Revit's API: Autodesk.Revit.DB.Ceiling, a ceiling with its type, level and boundary sketch.
namespace Autodesk.Revit.DB
{
    public class Ceiling : HostObject
    {
        protected internal Ceiling() { }

        /// <summary>Makes the ceiling and its sketch from the boundary loops.</summary>
        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            var ceiling = new Ceiling { TypeId = ceilingTypeId, LevelId = levelId, Category = Category.GetCategory(document, BuiltInCategory.OST_Ceilings) };
            ceiling.Name = document.GetElement(ceilingTypeId)?.Name ?? string.Empty;
            ceiling.AddBuiltIn(BuiltInParameter.LEVEL_PARAM, levelId);
            ceiling.AddBuiltIn(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, 0.0);
            document.AddElement(ceiling);
            Sketch.CreateFromLoops(document, ceiling.Id, profile);
            return ceiling;
        }
    }
}
