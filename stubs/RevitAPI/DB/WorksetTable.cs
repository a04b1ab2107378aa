// Stand-in for Revit's API: Autodesk.Revit.DB.WorksetTable, the worksets of a document (in memory; no central server).
namespace Autodesk.Revit.DB
{
    public class WorksetTable
    {
        private readonly List<Workset> _worksets = new List<Workset>();

        internal WorksetTable(Document document) { }

        internal IEnumerable<Workset> Worksets => _worksets;

        internal Workset Add(string name, WorksetKind kind)
        {
            var w = new Workset(new WorksetId(_worksets.Count + 1), name, kind);
            _worksets.Add(w);
            return w;
        }

        public Workset GetWorkset(WorksetId id) => _worksets.FirstOrDefault(w => w.Id == id);
    }
}
