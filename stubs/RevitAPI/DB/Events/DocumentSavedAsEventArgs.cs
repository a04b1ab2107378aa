// Stand-in for Revit's API: Autodesk.Revit.DB.Events.DocumentSavedAsEventArgs.
namespace Autodesk.Revit.DB.Events
{
    public class DocumentSavedAsEventArgs : RevitAPIEventArgs
    {
        internal DocumentSavedAsEventArgs(Document document, string originalPath)
        {
            Document = document;
            OriginalPath = originalPath;
        }

        public Document Document { get; }
        public string OriginalPath { get; }
    }
}
