// Stand-in for Revit's API: Autodesk.Revit.DB.PlanViewRange, a plan view's range: a level and an offset per plane.
namespace Autodesk.Revit.DB
{
    public class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, ElementId> _levels = new Dictionary<PlanViewPlane, ElementId>();
        private readonly Dictionary<PlanViewPlane, double> _offsets = new Dictionary<PlanViewPlane, double>();

        internal PlanViewRange() { }

        internal PlanViewRange Copy()
        {
            var copy = new PlanViewRange();
            foreach (var kv in _levels) copy._levels[kv.Key] = kv.Value;
            foreach (var kv in _offsets) copy._offsets[kv.Key] = kv.Value;
            return copy;
        }

        public static ElementId Current { get; } = new ElementId(-2);
        public static ElementId LevelAbove { get; } = new ElementId(-3);
        public static ElementId LevelBelow { get; } = new ElementId(-4);

        /// <summary>
        /// A plane that was never set reads as Current with offset 0 here, whereas Revit reports
        /// the view's own settings.
        /// </summary>
        public ElementId GetLevelId(PlanViewPlane planViewPlane) => _levels.TryGetValue(planViewPlane, out var id) ? id : Current;
        public void SetLevelId(PlanViewPlane planViewPlane, ElementId levelId) => _levels[planViewPlane] = levelId;
        public double GetOffset(PlanViewPlane planViewPlane) => _offsets.TryGetValue(planViewPlane, out var o) ? o : 0.0;
        public void SetOffset(PlanViewPlane planViewPlane, double offset) => _offsets[planViewPlane] = offset;
    }
}
