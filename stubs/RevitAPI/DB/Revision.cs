// Stand-in for Revit's API: Autodesk.Revit.DB.Revision, a revision with its number and date.
namespace Autodesk.Revit.DB
{
    public class Revision : Element
    {
        /// <summary>A test adds a revision through Document.AddElement.</summary>
        public Revision() { }

        public string RevisionNumber { get; set; } = string.Empty;
        public string RevisionDate { get; set; } = string.Empty;
    }
}
