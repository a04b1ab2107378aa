// Stand-in for Revit's API: Autodesk.Revit.DB.BasicFileInfo. Reading a .rvt file's header is Revit's own engine:
// Extract gives a non-workshared file saved in this version, with no central path.
namespace Autodesk.Revit.DB
{
    public class BasicFileInfo
    {
        private BasicFileInfo(string path) { Path = path; }

        internal string Path { get; }

        public bool IsWorkshared => false;
        public bool IsCentral => false;
        public string CentralPath => string.Empty;

        public DocumentVersion GetDocumentVersion() => new DocumentVersion(Guid.Empty, 0);

        public static BasicFileInfo Extract(string file)
        {
            if (string.IsNullOrEmpty(file)) throw new ArgumentException("The path is empty.", nameof(file));
            return new BasicFileInfo(file);
        }
    }
}
