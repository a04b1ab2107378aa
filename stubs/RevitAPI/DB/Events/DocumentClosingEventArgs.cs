// Stand-in for Revit's API: Autodesk.Revit.DB.Events.DocumentClosingEventArgs.
namespace Autodesk.Revit.DB.Events
{
    public class DocumentClosingEventArgs : RevitAPIEventArgs
    {
        internal DocumentClosingEventArgs(Document document)
        {
            Document = document;
            DocumentId = document.RuntimeId;
        }

        public Document Document { get; }
        public int DocumentId { get; }
    }
}
