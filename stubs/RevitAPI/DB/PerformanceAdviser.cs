// Stand-in for Revit's API: Autodesk.Revit.DB.PerformanceAdviser. Its rules are Revit's own engine: there are none here,
// and executing rules reports nothing.
namespace Autodesk.Revit.DB
{
    public class PerformanceAdviser
    {
        private static readonly PerformanceAdviser Instance = new PerformanceAdviser();

        private PerformanceAdviser() { }

        public static PerformanceAdviser GetPerformanceAdviser() => Instance;

        public IList<PerformanceAdviserRuleId> GetAllRuleIds() => new List<PerformanceAdviserRuleId>();

        public string GetRuleName(PerformanceAdviserRuleId id) => string.Empty;

        public IList<FailureMessage> ExecuteRules(Document document, IList<PerformanceAdviserRuleId> rules) => new List<FailureMessage>();
    }
}
