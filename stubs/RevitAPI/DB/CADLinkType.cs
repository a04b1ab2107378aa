// Stand-in for Revit's API: Autodesk.Revit.DB.CADLinkType, the type of a linked or imported CAD file. Reading the file is Revit's own engine.
namespace Autodesk.Revit.DB
{
    public class CADLinkType : ElementType
    {
        /// <summary>Made by Document.Link/Import and ImportInstance.Create; a test may also add one through Document.AddElement.</summary>
        public CADLinkType(string path, bool isLinked)
        {
            Path = path;
            IsLinked = isLinked;
            Name = System.IO.Path.GetFileName(path);
        }

        internal string Path { get; private set; }
        internal bool IsLinked { get; }

        public bool IsExternalFileReference() => IsLinked;

        public ExternalFileReference GetExternalFileReference() =>
            IsLinked ? new ExternalFileReference(ModelPathUtils.ConvertUserVisiblePathToModelPath(Path), ExternalFileReferenceType.CADLink)
                     : throw new InvalidOperationException("An imported CAD file is not an external file reference.");

        public LinkLoadResult Reload() => new LinkLoadResult(Id, LinkLoadResultType.LinkLoaded);

        public LinkLoadResult LoadFrom(string path)
        {
            Path = path;
            return Reload();
        }
    }
}
