// Stand-in for Revit's API: Autodesk.Revit.DB.Events.DocumentOpenedEventArgs.
namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : RevitAPIEventArgs
    {
        internal DocumentOpenedEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }
}
