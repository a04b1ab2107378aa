// Stand-in for Revit's API: Autodesk.Revit.DB.DocumentVersion, a model's save identity (changes with every save).
namespace Autodesk.Revit.DB
{
    public class DocumentVersion
    {
        internal DocumentVersion(Guid versionGuid, int numberOfSaves)
        {
            VersionGUID = versionGuid;
            NumberOfSaves = numberOfSaves;
        }

        public Guid VersionGUID { get; }
        public int NumberOfSaves { get; }
    }
}
