// Stand-in for Revit's API: Autodesk.Revit.DB.Grid, a grid line.
namespace Autodesk.Revit.DB
{
    public class Grid : DatumPlane
    {
        protected internal Grid() { }

        public static Grid Create(Document document, Line line)
        {
            var grid = new Grid { Curve = line, Category = Category.GetCategory(document, BuiltInCategory.OST_Grids) };
            // Names by grid count plus one, while Revit increments the last grid's name.
            grid.Name = (document.AllElements.OfType<Grid>().Count() + 1).ToString();
            return document.AddElement(grid);
        }

        public Curve Curve { get; private set; }

        internal override Curve ModelCurve => Curve;
        internal override void SetModelCurve(Curve curve) => Curve = curve;
    }
}
