// Stand-in for Revit's API: Autodesk.Revit.DB.ProjectInfo, the project information element (one per document).
namespace Autodesk.Revit.DB
{
    public class ProjectInfo : Element
    {
        internal ProjectInfo() { }

        public string Number { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }
}
