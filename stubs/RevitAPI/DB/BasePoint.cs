// Stand-in for Revit's API: Autodesk.Revit.DB.BasePoint, the project base point or the survey point.
namespace Autodesk.Revit.DB
{
    public class BasePoint : Element
    {
        /// <summary>Every project has both points in Revit; a test adds them through Document.AddElement.</summary>
        public BasePoint(bool isShared) { IsShared = isShared; }

        /// <summary>True for the survey point.</summary>
        public bool IsShared { get; }
        public XYZ Position { get; set; } = XYZ.Zero;
    }
}
