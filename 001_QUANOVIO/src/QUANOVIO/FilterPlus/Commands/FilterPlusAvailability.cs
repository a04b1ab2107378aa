/*
 * Decides whether Revit enables the FilterPlus command. It is enabled only when there is an active
 * document with an active view whose type is a floor, ceiling or area plan, an elevation, a
 * section, a 3D view, a detail or a drafting view.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.FilterPlus.Commands
{
    public class FilterPlusAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication app, CategorySet selectedCategories)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null) return false;
            var view = uidoc.Document.ActiveView;
            if (view == null) return false;

            // 支持的视图类型直接放行（常见活动视图）
            var vt = view.ViewType;
            if (vt == ViewType.FloorPlan || vt == ViewType.CeilingPlan ||
                vt == ViewType.Elevation || vt == ViewType.Section ||
                vt == ViewType.ThreeD || vt == ViewType.Detail ||
                vt == ViewType.AreaPlan || vt == ViewType.DraftingView)
                return true;

            // Any other view type disables the command, as does a missing document or view.
            return false;
        }
    }
}
