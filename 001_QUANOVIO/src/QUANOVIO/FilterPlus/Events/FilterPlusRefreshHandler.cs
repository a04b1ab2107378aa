/*
 * Re-enumerates elements when the window asks for a refresh. It reads the whole-model and
 * show-level toggles through delegates, then collects instance ids from the whole document or from
 * the active view. It builds the category tree and hands the tree, scope, id count and level names
 * to OnRefreshed. With no document or no active view, it still calls OnRefreshed, passing an empty
 * tree, current-view scope, zero and null names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FilterPlus.Models;
using QUANOVIO.FilterPlus.Services;
using QUANOVIO.Shared;

namespace QUANOVIO.FilterPlus.Events
{
    /// <summary>[刷新] 单个 ExternalEvent —— 重新枚举，再由 ViewModel 拿结果重建树。</summary>
    public class FilterPlusRefreshHandler : IExternalEventHandler
    {
        public Action<List<CategoryNode>, CollectScope, int, List<string>> OnRefreshed { get; set; }
        public Func<bool> IsWholeModel { get; set; }
        public Func<bool> IsShowLevel  { get; set; }   // 当前是否「只显示有标高的实例」

        public void Execute(UIApplication app)
        {
            // 外部事件触发时基于全局回退；锁定当前文档活动视图的语言
            try { LevelLookup.UseView(app?.ActiveUIDocument?.Document?.ActiveView); }
            catch { }
            // On an exception a message box is shown and OnRefreshed is not called, so the view
            // model receives no new data.
            try
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null || doc.ActiveView == null)
                { OnRefreshed?.Invoke(new List<CategoryNode>(), CollectScope.CurrentView, 0, null); return; }
                // An unset delegate counts as false, so a missing IsWholeModel gives current-view
                // scope.
                bool whole = IsWholeModel != null && IsWholeModel();
                var scope = whole ? CollectScope.WholeModel : CollectScope.CurrentView;
                List<ElementId> ids;
                if (whole)
                {
                    // 全模型：所有实例
                    using (var fec = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType())
                        ids = fec.ToElementIds().ToList();
                }
                else
                {
                    // 当前视图：视图范围内的元素
                    using (var fec = new FilteredElementCollector(doc, doc.ActiveView.Id)
                        .WhereElementIsNotElementType())
                        ids = fec.ToElementIds().ToList();
                }
                // Here the level-only flag comes from the view model, whereas the command's first
                // collection always passes false.
                var nodes = ElementDataService.Collect(doc, scope, ids, IsShowLevel != null && IsShowLevel());
                // The count is the number of ids collected, not the number of tree nodes; e.g. 200
                // view instances report 200.
                OnRefreshed?.Invoke(nodes, scope, ids.Count,
                    LevelLookup.NamesFor(doc, false));
            }
            catch (Exception ex)
            { Msg.Show(Lang.T("FilterPlus 刷新出错：", "FilterPlus refresh error: ") + ex.Message, "Evvorio"); }
        }
        public string GetName() => "FilterPlus.RefreshHandler";
    }
}
