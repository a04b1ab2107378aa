// Stand-in for Revit's API: Autodesk.Revit.DB.Events.FileExportingEventArgs.
namespace Autodesk.Revit.DB.Events
{
    public class FileExportingEventArgs : RevitAPIEventArgs
    {
        internal FileExportingEventArgs(Document document, string path)
        {
            Document = document;
            Path = path;
        }

        public Document Document { get; }
        public string Path { get; }
    }
}
