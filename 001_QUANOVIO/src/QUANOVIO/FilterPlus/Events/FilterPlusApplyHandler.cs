/*
 * Runs in Revit's API context when the window asks to apply. It takes the element ids checked in
 * the view model, optionally narrows them to one level, and makes them the current Revit
 * selection. Every outcome, errors included, is reported back as a localized status string through
 * OnResult rather than thrown.
 */
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using QUANOVIO.FilterPlus.ViewModels;
using QUANOVIO.Shared;

namespace QUANOVIO.FilterPlus.Events
{
    public class FilterPlusApplyHandler : IExternalEventHandler
    {
        /// <summary>
        /// If this is unset, the ids come out null and the handler reports that nothing is
        /// selected.
        /// </summary>
        public FilterPlusViewModel ViewModel { get; set; }
        public System.Action<string> OnResult { get; set; }

        public void Execute(UIApplication app)
        {
            // 外部事件（Idling 回调）触发时基于全局回退；锁定当前文档活动视图的语言
            try { LevelLookup.UseView(app?.ActiveUIDocument?.Document?.ActiveView); }
            catch { }
            try
            {
                var uidoc = app.ActiveUIDocument;
                if (uidoc == null) { OnResult?.Invoke(Lang.T("无活动文档 —— 无法应用","No active document — cannot apply")); return; }

                var ids = ViewModel?.GetSelectedElementIds();
                if (ids == null || ids.Count == 0)
                { OnResult?.Invoke(Lang.T("未选中任何实例 —— 没有东西可选出","Nothing selected — no instances to select")); return; }

                // 应用标高过滤（仅勾选的类别范围内生效）：有元素的标高名 ∩ 用户选中标高
                var lvl = ViewModel.EffectiveLevelName;
                // An empty level name means no level filter. Otherwise an id stays only if
                // LevelLookup.Matches accepts its element for that name, and an empty result stops
                // without touching the selection.
                if (!string.IsNullOrEmpty(lvl))
                {
                    var doc = uidoc.Document;
                    ids = ids.Where(id => LevelLookup.Matches(
                        doc, doc.GetElement(id), lvl)).ToList();
                    if (ids.Count == 0)
                    { OnResult?.Invoke(Lang.T("标高「" + lvl + "」下没有可选出的实例","No instances on level \"" + lvl + "\"")); return; }
                }

                // This replaces the whole current selection; it does not add to it.
                uidoc.Selection.SetElementIds(ids);   // 把筛选目标设为选择集（可直接操作 / 移出）
                OnResult?.Invoke(!string.IsNullOrEmpty(lvl)
                    ? Lang.T("已选中 " + ids.Count + " 个实例（标高 " + lvl + "）", "Selected " + ids.Count + " instance(s) on level " + lvl)
                    : Lang.T("已选中 " + ids.Count + " 个实例", "Selected " + ids.Count + " instance(s)"));
            }
            catch (System.Exception ex)
            { OnResult?.Invoke(Lang.T("FilterPlus 出错：","FilterPlus error: ") + ex.Message); }
        }
        public string GetName() => "FilterPlus.ApplyHandler";
    }
}
