// Stand-in for Revit's API: Autodesk.Revit.DB.BrowserOrganization, the project browser's organization.
// How the browser sorts views into folders is Revit's own; the stand-in gives no folders.
namespace Autodesk.Revit.DB
{
    public class BrowserOrganization : Element
    {
        public static BrowserOrganization GetCurrentBrowserOrganizationForViews(Document doc) =>
            doc.AllElements.OfType<BrowserOrganization>().FirstOrDefault();

        public IList<FolderItemInfo> GetFolderItems(ElementId elementId) => new List<FolderItemInfo>();
    }
}
