// Stand-in for Revit's API: Autodesk.Revit.DB.Level, a level with its elevation (the project base point is at zero here,
// so ProjectElevation equals Elevation).
namespace Autodesk.Revit.DB
{
    public class Level : DatumPlane
    {
        protected internal Level() { }

        public static Level Create(Document document, double elevation)
        {
            var level = new Level { Elevation = elevation, Category = Category.GetCategory(document, BuiltInCategory.OST_Levels) };
            level.Name = "Level " + (document.AllElements.OfType<Level>().Count() + 1);
            return document.AddElement(level);
        }

        public double Elevation { get; set; }
        public double ProjectElevation => Elevation;
    }
}
