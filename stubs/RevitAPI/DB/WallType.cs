// Stand-in for Revit's API: Autodesk.Revit.DB.WallType, a wall type; its width is that of its layers.
namespace Autodesk.Revit.DB
{
    public class WallType : HostObjAttributes
    {
        /// <summary>Wall types come with the project; a test adds one through Document.AddElement.</summary>
        public WallType() { }

        public WallKind Kind { get; set; } = WallKind.Basic;

        public double Width => GetCompoundStructure()?.GetWidth() ?? 0.0;
    }
}
