// Stand-in for Revit's API: Autodesk.Revit.DB.Events.FileExportedEventArgs.
namespace Autodesk.Revit.DB.Events
{
    public class FileExportedEventArgs : RevitAPIEventArgs
    {
        internal FileExportedEventArgs(Document document, string path)
        {
            Document = document;
            Path = path;
        }

        public Document Document { get; }
        public string Path { get; }
    }
}
