// Stand-in for Revit's API: Autodesk.Revit.DB.ExternalFileReference, the file a link points at (the file's presence gives its status).
namespace Autodesk.Revit.DB
{
    public class ExternalFileReference
    {
        private readonly ModelPath _path;

        internal ExternalFileReference(ModelPath path, ExternalFileReferenceType type)
        {
            _path = path;
            ExternalFileReferenceType = type;
        }

        public ExternalFileReferenceType ExternalFileReferenceType { get; }
        public PathType PathType => _path.ServerPath ? PathType.Server : PathType.Absolute;

        public ModelPath GetPath() => _path;
        public ModelPath GetAbsolutePath() => _path;

        public LinkedFileStatus GetLinkedFileStatus() =>
            _path.ServerPath || System.IO.File.Exists(ModelPathUtils.ConvertModelPathToUserVisiblePath(_path)) ? LinkedFileStatus.Loaded : LinkedFileStatus.NotFound;
    }
}
