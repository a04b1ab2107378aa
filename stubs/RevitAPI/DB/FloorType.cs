// Stand-in for Revit's API: Autodesk.Revit.DB.FloorType, a floor type.
namespace Autodesk.Revit.DB
{
    public class FloorType : HostObjAttributes
    {
        /// <summary>Floor types come with the project; a test adds one through Document.AddElement.</summary>
        public FloorType() { }
    }
}
