// Stand-in for Revit's API: Autodesk.Revit.DB.Mechanical.Space, an MEP space.
namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        /// <summary>Spaces are placed in Revit; a test adds one through Document.AddElement.</summary>
        public Space() { }
    }
}
