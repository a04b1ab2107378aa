// Stand-in for Revit's API: Autodesk.Revit.DB.Events.DocumentSavedEventArgs.
namespace Autodesk.Revit.DB.Events
{
    public class DocumentSavedEventArgs : RevitAPIEventArgs
    {
        internal DocumentSavedEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }
}
