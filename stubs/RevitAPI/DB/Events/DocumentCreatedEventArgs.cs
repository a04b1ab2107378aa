// Stand-in for Revit's API: Autodesk.Revit.DB.Events.DocumentCreatedEventArgs.
namespace Autodesk.Revit.DB.Events
{
    public class DocumentCreatedEventArgs : RevitAPIEventArgs
    {
        internal DocumentCreatedEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }
}
