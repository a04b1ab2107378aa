// Stand-in for Revit's API: Autodesk.Revit.DB.RevitLinkType, a linked Revit file: its path, load state and attachment.
// Reading the linked .rvt is Revit's own engine: the linked document is the one a test gives (LinkedDocument), else none.
namespace Autodesk.Revit.DB
{
    public class RevitLinkType : ElementType
    {
        private bool _loaded = true;

        /// <summary>Links are made by RevitLinkType.Create; a test may also add one through Document.AddElement.</summary>
        public RevitLinkType(ModelPath path)
        {
            Path = path;
            Name = System.IO.Path.GetFileName(ModelPathUtils.ConvertModelPathToUserVisiblePath(path));
        }

        public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
        {
            var type = document.AddElement(new RevitLinkType(path) { Category = Category.GetCategory(document, BuiltInCategory.OST_RvtLinks) });
            return new LinkLoadResult(type.Id, LinkLoadResultType.LinkLoaded);
        }

        internal ModelPath Path { get; private set; }

        /// <summary>Stand-in only: the document of the linked file while it is loaded.</summary>
        public Document LinkedDocument { get; set; }

        internal Document LoadedDocument => _loaded ? LinkedDocument : null;

        public AttachmentType AttachmentType { get; set; }
        public bool IsNestedLink { get; set; }

        /// <summary>Unloaded when unloaded; NotFound when loaded but neither a document nor the file is there.</summary>
        public LinkedFileStatus GetLinkedFileStatus()
        {
            if (!_loaded) return LinkedFileStatus.Unloaded;
            if (LinkedDocument == null && !System.IO.File.Exists(ModelPathUtils.ConvertModelPathToUserVisiblePath(Path))) return LinkedFileStatus.NotFound;
            return LinkedFileStatus.Loaded;
        }

        public bool IsExternalFileReference() => true;

        public ExternalFileReference GetExternalFileReference() => new ExternalFileReference(Path, ExternalFileReferenceType.RevitLink);

        public LinkLoadResult Load()
        {
            _loaded = true;
            return new LinkLoadResult(Id, LinkLoadResultType.LinkLoaded);
        }

        public LinkLoadResult Reload() => Load();

        public LinkLoadResult LoadFrom(ModelPath path, WorksetConfiguration config)
        {
            Path = path;
            return Load();
        }

        public void Unload(ISaveSharedCoordinatesCallback callback) => _loaded = false;
    }
}
