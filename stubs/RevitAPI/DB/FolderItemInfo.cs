// Stand-in for Revit's API: Autodesk.Revit.DB.FolderItemInfo, a project browser folder of a view.
namespace Autodesk.Revit.DB
{
    public class FolderItemInfo
    {
        public string Name { get; set; } = string.Empty;
    }
}
