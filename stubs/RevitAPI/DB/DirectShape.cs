// Stand-in for Revit's API: Autodesk.Revit.DB.DirectShape, an element keeping the geometry it is given.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps a copy of the SetShape list and returns it, ignoring options.
    /// </summary>
    public class DirectShape : Element
    {
        private List<GeometryObject> _shape = new List<GeometryObject>();

        protected internal DirectShape() { }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var ds = new DirectShape { Category = Category.GetCategory(document, categoryId) };
            return document.AddElement(ds);
        }

        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;

        public void SetShape(IList<GeometryObject> shape) => _shape = shape.ToList();

        public override GeometryElement get_Geometry(Options options) => new GeometryElement(_shape);
    }
}
