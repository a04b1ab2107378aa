// Stand-in for Revit's API: Autodesk.Revit.DB.FailureMessage, a failure to post to a document (Document.PostFailure).
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Severity and text are read from the registered definition, or Warning and empty text without
    /// one. Additional elements stay empty here.
    /// </summary>
    public class FailureMessage
    {
        private readonly List<ElementId> _failing = new List<ElementId>();

        public FailureMessage(FailureDefinitionId id) { FailureDefinitionId = id; }

        internal FailureDefinitionId FailureDefinitionId { get; }

        public FailureDefinitionId GetFailureDefinitionId() => FailureDefinitionId;

        public FailureSeverity GetSeverity() => FailureDefinition.Find(FailureDefinitionId)?.Severity ?? FailureSeverity.Warning;

        public string GetDescriptionText() => FailureDefinition.Find(FailureDefinitionId)?.DescriptionText ?? string.Empty;

        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
        public ICollection<ElementId> GetAdditionalElements() => new List<ElementId>();

        public FailureMessage SetFailingElements(ICollection<ElementId> ids)
        {
            _failing.Clear();
            _failing.AddRange(ids);
            return this;
        }
    }
}
