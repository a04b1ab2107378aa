// Stand-in for Revit's API: Autodesk.Revit.DB.WorksetTable, the worksets of a document (in memory; no central server).
namespace Autodesk.Revit.DB
{
    public class WorksetTable
    {
        private readonly List<Workset> _worksets = new List<Workset>();
        private WorksetId _active = WorksetId.InvalidWorksetId;

        internal WorksetTable(Document document) { }

        internal IEnumerable<Workset> Worksets => _worksets;

        internal Workset Add(string name, WorksetKind kind)
        {
            var w = new Workset(new WorksetId(_worksets.Count + 1), name, kind);
            _worksets.Add(w);
            if (_active == WorksetId.InvalidWorksetId && kind == WorksetKind.UserWorkset) _active = w.Id;
            return w;
        }

        public Workset GetWorkset(WorksetId id) => _worksets.FirstOrDefault(w => w.Id == id);
        public WorksetId GetActiveWorksetId() => _active;
        public void SetActiveWorksetId(WorksetId id) => _active = id;

        public static bool IsWorksetNameUnique(Document document, string name) =>
            document.GetWorksetTable()._worksets.All(w => w.Name != name);

        public static void RenameWorkset(Document document, WorksetId id, string name) => document.GetWorksetTable().GetWorkset(id).Name = name;
    }
}
