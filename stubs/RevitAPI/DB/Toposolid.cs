// Stand-in for Revit's API: Autodesk.Revit.DB.Toposolid, a toposolid (its surface from the points is Revit's own engine).
namespace Autodesk.Revit.DB
{
    public class Toposolid : HostObject
    {
        protected internal Toposolid() { }

        public static Toposolid Create(Document document, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
        {
            var topo = new Toposolid { TypeId = topoTypeId, LevelId = levelId, Category = Category.GetCategory(document, BuiltInCategory.OST_Toposolid) };
            return document.AddElement(topo);
        }
    }
}
