// Stand-in for Revit's API: Autodesk.Revit.DB.Settings, a document's settings (its Categories).
namespace Autodesk.Revit.DB
{
    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }

        public Categories Categories { get; }
    }
}
