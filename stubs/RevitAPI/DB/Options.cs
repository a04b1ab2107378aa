// Stand-in for Revit's API: Autodesk.Revit.DB.Options, the settings of a geometry extraction (Element.get_Geometry).
namespace Autodesk.Revit.DB
{
    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public View View { get; set; }
    }
}
