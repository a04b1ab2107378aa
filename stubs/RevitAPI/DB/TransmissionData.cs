// Stand-in for Revit's API: Autodesk.Revit.DB.TransmissionData, a model's external references as written to it.
// Writing into a .rvt file is Revit's own engine: data written here is kept in memory per path and read back from there.
namespace Autodesk.Revit.DB
{
    public class TransmissionData
    {
        private static readonly Dictionary<string, TransmissionData> Written = new Dictionary<string, TransmissionData>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<ElementId, ExternalFileReference> _lastSaved = new Dictionary<ElementId, ExternalFileReference>();
        private readonly Dictionary<ElementId, (ModelPath Path, PathType Type, bool Load)> _desired = new Dictionary<ElementId, (ModelPath, PathType, bool)>();

        public bool IsTransmitted { get; set; }

        public ICollection<ElementId> GetAllExternalFileReferenceIds() => _lastSaved.Keys.ToList();

        public ExternalFileReference GetLastSavedReferenceData(ElementId elemId) => _lastSaved.TryGetValue(elemId, out var r) ? r : null;

        public void SetDesiredReferenceData(ElementId elemId, ModelPath path, PathType pathType, bool shouldLoad) => _desired[elemId] = (path, pathType, shouldLoad);

        public static TransmissionData ReadTransmissionData(ModelPath path) =>
            Written.TryGetValue(ModelPathUtils.ConvertModelPathToUserVisiblePath(path), out var d) ? d : null;

        public static void WriteTransmissionData(ModelPath path, TransmissionData data) =>
            Written[ModelPathUtils.ConvertModelPathToUserVisiblePath(path)] = data;
    }
}
