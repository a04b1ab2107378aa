// Stand-in for Revit's API: Autodesk.Revit.DB.FailureMessageAccessor, a posted failure seen while failures are processed.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Reads severity, text and resolutions through the registered definition. The current
    /// resolution starts at the definition's first one, and FailuresAccessor hides failures flagged
    /// Resolved or Deleted.
    /// </summary>
    public class FailureMessageAccessor
    {
        private readonly FailureMessage _message;

        internal FailureMessageAccessor(FailureMessage message)
        {
            _message = message;
            CurrentResolutionType = HasResolutions() ? FailureDefinition.Find(message.FailureDefinitionId).Resolutions[0] : FailureResolutionType.Default;
        }

        internal FailureResolutionType CurrentResolutionType { get; private set; }
        internal bool Resolved { get; set; }
        internal bool Deleted { get; set; }

        public FailureSeverity GetSeverity() => _message.GetSeverity();
        public string GetDescriptionText() => _message.GetDescriptionText();
        public FailureDefinitionId GetFailureDefinitionId() => _message.FailureDefinitionId;
        internal ICollection<ElementId> GetFailingElementIds() => _message.GetFailingElements();

        public bool HasResolutions() => FailureDefinition.Find(_message.FailureDefinitionId)?.Resolutions.Count > 0;

        public bool HasResolutionOfType(FailureResolutionType type) =>
            FailureDefinition.Find(_message.FailureDefinitionId)?.Resolutions.Contains(type) == true;

        public void SetCurrentResolutionType(FailureResolutionType type)
        {
            if (!HasResolutionOfType(type)) throw new ArgumentException("The failure has no resolution of this type.", nameof(type));
            CurrentResolutionType = type;
        }
    }
}
