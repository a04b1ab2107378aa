// Stand-in for Revit's API: Autodesk.Revit.DB.ViewPlan, a plan view with its level and view range.
namespace Autodesk.Revit.DB
{
    public class ViewPlan : View
    {
        private PlanViewRange _viewRange = new PlanViewRange();

        /// <summary>Plans are added by a test through Document.AddElement (set GenLevel and, for other plans, ViewType).</summary>
        public ViewPlan() { ViewType = ViewType.FloorPlan; }

        /// <summary>The view's own range (a test sets it through PlanViewRange.SetLevelId/SetOffset).</summary>
        public PlanViewRange GetViewRange() => _viewRange;

        protected internal override Element CopyElement()
        {
            var copy = (ViewPlan)base.CopyElement();
            copy._viewRange = _viewRange.Copy();
            return copy;
        }
    }
}
