// Stand-in for Revit's API: Autodesk.Revit.DB.FilteredWorksetCollector, a query over a document's worksets.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private readonly Document _document;
        private WorksetKind? _kind;

        public FilteredWorksetCollector(Document document) { _document = document; }

        public FilteredWorksetCollector OfKind(WorksetKind worksetKind)
        {
            _kind = worksetKind;
            return this;
        }

        public IList<Workset> ToWorksets() => this.ToList();

        public IEnumerator<Workset> GetEnumerator() =>
            _document.GetWorksetTable().Worksets.Where(w => _kind == null || w.Kind == _kind).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
