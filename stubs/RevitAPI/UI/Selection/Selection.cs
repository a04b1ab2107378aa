// Stand-in for Revit's API: Autodesk.Revit.UI.Selection.Selection. The selection is kept for real
// (SetElementIds keeps ids; SetReferences keeps references and their element ids).
// Picking in the view is Revit's UI: every Pick* call throws OperationCanceledException, as when the user presses Esc.
using Autodesk.Revit.DB;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();
        private List<Reference> _references = new List<Reference>();

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _ids = new List<ElementId>(elementIds);
            _references = new List<Reference>();
        }

        public IList<Reference> GetReferences() => new List<Reference>(_references);

        public void SetReferences(IList<Reference> references)
        {
            _references = new List<Reference>(references);
            _ids = _references.Select(r => r.ElementId).ToList();
        }

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw new OperationCanceledException();

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => throw new OperationCanceledException();

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => throw new OperationCanceledException();
    }
}
