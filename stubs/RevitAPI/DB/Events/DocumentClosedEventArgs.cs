// Stand-in for Revit's API: Autodesk.Revit.DB.Events.DocumentClosedEventArgs.
namespace Autodesk.Revit.DB.Events
{
    public class DocumentClosedEventArgs : RevitAPIEventArgs
    {
        internal DocumentClosedEventArgs(int documentId) { DocumentId = documentId; }

        public int DocumentId { get; }
    }
}
