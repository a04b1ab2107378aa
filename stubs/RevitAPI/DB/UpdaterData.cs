// Stand-in for Revit's API: Autodesk.Revit.DB.UpdaterData, the changes that triggered an updater.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's UpdaterData also has IsChangeTriggered, which doesn't exist here.
    /// </summary>
    public class UpdaterData
    {
        private readonly Document _document;
        private readonly List<ElementId> _added, _deleted, _modified;

        internal UpdaterData(Document document, List<ElementId> added, List<ElementId> deleted, List<ElementId> modified)
        {
            _document = document;
            _added = added;
            _deleted = deleted;
            _modified = modified;
        }

        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _deleted.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
    }
}
