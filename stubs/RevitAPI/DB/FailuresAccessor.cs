// Stand-in for Revit's API: Autodesk.Revit.DB.FailuresAccessor, the failures of a transaction being committed.
// Resolving a failure marks it done; what the resolution does to the model is Revit's own engine and is not done.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Lists only failures that are neither deleted nor resolved, and severity is their highest by
    /// enum value, or None when empty. Options are copied on get and set. Remaining warnings are
    /// rebuilt keeping only their id and failing elements.
    /// </summary>
    public class FailuresAccessor
    {
        private readonly Document _document;
        private readonly List<FailureMessageAccessor> _messages;
        private FailureHandlingOptions _options;

        internal FailuresAccessor(Document document, List<FailureMessageAccessor> messages, FailureHandlingOptions options)
        {
            _document = document;
            _messages = messages;
            _options = options;
        }

        public Document GetDocument() => _document;

        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.Where(m => !m.Deleted && !m.Resolved).ToList();

        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => GetFailureMessages().Where(m => m.GetSeverity() == severity).ToList();

        public FailureSeverity GetSeverity() => GetFailureMessages().Select(m => m.GetSeverity()).DefaultIfEmpty(FailureSeverity.None).Max();

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The failure is not a warning.");
            failure.Deleted = true;
        }

        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (!failure.HasResolutions()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The failure has no resolution.");
            failure.Resolved = true;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();

        internal bool HasUnresolvedErrors() => GetFailureMessages(FailureSeverity.Error).Count > 0;

        internal IEnumerable<FailureMessage> RemainingWarnings() =>
            GetFailureMessages(FailureSeverity.Warning).Select(m => new FailureMessage(m.GetFailureDefinitionId()).SetFailingElements(m.GetFailingElementIds()));
    }
}
