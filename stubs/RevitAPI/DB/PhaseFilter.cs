// Stand-in for Revit's API: Autodesk.Revit.DB.PhaseFilter, which phase statuses a view shows.
namespace Autodesk.Revit.DB
{
    public class PhaseFilter : Element
    {
        private readonly Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation> _presentation = new Dictionary<ElementOnPhaseStatus, PhaseStatusPresentation>();

        /// <summary>Stand-in only: a test makes filters with doc.AddElement(new PhaseFilter { Name = ... }).</summary>
        public PhaseFilter() { }

        public PhaseStatusPresentation GetPhaseStatusPresentation(ElementOnPhaseStatus status) =>
            _presentation.TryGetValue(status, out var p) ? p : PhaseStatusPresentation.ShowByCategory;

        public void SetPhaseStatusPresentation(ElementOnPhaseStatus status, PhaseStatusPresentation presentation) => _presentation[status] = presentation;
    }
}
