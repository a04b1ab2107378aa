// Stand-in for Revit's API: Autodesk.Revit.DB.FailureDefinition, a registered kind of failure (severity, text, resolutions).
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Definitions sit in one static table keyed by Guid, so a repeated Guid throws. Resolution
    /// types are kept once, and Find gives null for unknown ids.
    /// </summary>
    public class FailureDefinition
    {
        private static readonly Dictionary<Guid, FailureDefinition> Registry = new Dictionary<Guid, FailureDefinition>();
        private readonly List<FailureResolutionType> _resolutions = new List<FailureResolutionType>();

        private FailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            Id = id;
            Severity = severity;
            DescriptionText = messageString;
        }

        internal FailureDefinitionId Id { get; }
        internal FailureSeverity Severity { get; }
        internal string DescriptionText { get; }
        internal IReadOnlyList<FailureResolutionType> Resolutions => _resolutions;

        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            if (Registry.ContainsKey(id.Guid)) throw new ArgumentException("A failure with this id is already registered.", nameof(id));
            return Registry[id.Guid] = new FailureDefinition(id, severity, messageString);
        }

        internal FailureDefinition AddResolutionType(FailureResolutionType type)
        {
            if (!_resolutions.Contains(type)) _resolutions.Add(type);
            return this;
        }

        internal static FailureDefinition Find(FailureDefinitionId id) => id != null && Registry.TryGetValue(id.Guid, out var d) ? d : null;
    }
}
