// Stand-in for Revit's API: Autodesk.Revit.DB.PerformanceAdviserRuleId.
namespace Autodesk.Revit.DB
{
    public class PerformanceAdviserRuleId
    {
        public PerformanceAdviserRuleId(Guid guid) { Guid = guid; }

        public Guid Guid { get; }
    }
}
