// Stand-in for Revit's API: Autodesk.Revit.DB.SketchEditScope, an edit of a sketch: while it is active, new model curves
// of the document join the sketch. Cancel ends the edit without undoing what was drawn (undo is Revit's own engine).
namespace Autodesk.Revit.DB
{
    public class SketchEditScope : IDisposable
    {
        private static readonly Dictionary<Document, ElementId> Active = new Dictionary<Document, ElementId>();
        private readonly Document _document;

        public SketchEditScope(Document document, string transactionName) { _document = document; }

        public bool IsActive { get; private set; }

        /// <summary>Stand-in only: the sketch under edit in the document, or InvalidElementId.</summary>
        internal static ElementId ActiveSketchId(Document document) =>
            Active.TryGetValue(document, out var id) ? id : ElementId.InvalidElementId;

        public void Start(ElementId sketchId)
        {
            if (IsActive || Active.ContainsKey(_document)) throw new InvalidOperationException("A sketch edit is already active.");
            if (!(_document.GetElement(sketchId) is Sketch)) throw new ArgumentException("The id is not a sketch.", nameof(sketchId));
            Active[_document] = sketchId;
            IsActive = true;
        }

        public void Commit(IFailuresPreprocessor failuresPreprocessor) => End();

        public void Cancel() => End();

        private void End()
        {
            if (!IsActive) throw new InvalidOperationException("The sketch edit is not active.");
            Active.Remove(_document);
            IsActive = false;
        }

        public void Dispose()
        {
            if (IsActive) End();
        }
    }
}
