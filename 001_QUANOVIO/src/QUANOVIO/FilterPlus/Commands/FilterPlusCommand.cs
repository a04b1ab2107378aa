/*
 * Opens the modeless FilterPlus window. It builds a category/family/type tree from the current
 * selection or, failing that, from the active view, and wraps the tree in a view model. It then
 * wires two external events, apply and refresh, so that requests made in the window run later in
 * Revit's API context. The static fields hold the one open window and its events. A new run closes
 * any earlier window first, and the window's Closed handler disposes the events and clears every
 * field.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FilterPlus.Events;
using QUANOVIO.FilterPlus.Models;
using QUANOVIO.FilterPlus.Services;
using QUANOVIO.FilterPlus.ViewModels;
using QUANOVIO.FilterPlus.Views;
using QUANOVIO.Shared;
using OpEx = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace QUANOVIO.FilterPlus.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FilterPlusCommand : IExternalCommand
    {
        /// <summary>
        /// Static, so a later run can find and close the window left open by an earlier run.
        /// </summary>
        private static FilterPlusWindow          _window;
        private static ExternalEvent             _applyEvent;
        private static FilterPlusApplyHandler    _applyHandler;
        private static ExternalEvent             _refreshEv;
        private static FilterPlusRefreshHandler  _refreshHand;

        /// <summary>
        /// The level lookup is first locked to the active view; any exception from that step is
        /// swallowed so the command still runs.
        /// </summary>
        public Result Execute(ExternalCommandData commandData,
                              ref string message, ElementSet elements)
        {
            // 锁定当前视图的标高语言（视图私有参数优先，全局参数回退）
            try { LevelLookup.UseView(commandData?.Application?.ActiveUIDocument?.Document
                                                  ?.ActiveView); }
            catch { }
            try
            {
                var app = commandData.Application;
                var uidoc = app.ActiveUIDocument;
                var doc = uidoc.Document;
                if (doc.ActiveView == null)
                { Msg.Show(Lang.T("当前没有激活的视图","No active view"), "Evvorio"); return Result.Cancelled; }

                // —— 决定模式：有选择集 → 选择集；否则 → 当前视图 ——
                var sel = uidoc.Selection.GetElementIds();
                CollectScope scope; List<CategoryNode> nodes; int total;
                // A non-empty selection takes priority. Total is the raw count of selected ids,
                // e.g. 5 selected ids give 5, whatever Collect keeps.
                if (sel != null && sel.Count > 0)
                {
                    scope = CollectScope.Selection;
                    // 用户选中优先于"只显示有标高"过滤，保证选中的元素始终可见
                    nodes = ElementDataService.Collect(doc, CollectScope.Selection, sel, false);
                    total = sel.Count;
                }
                else
                {
                    scope = CollectScope.CurrentView;
                    List<ElementId> vIds;
                    // With nothing selected, every non-type element in the active view is
                    // collected; the collector is disposed once its ids are copied to a list.
                    using (var fec = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                .WhereElementIsNotElementType())
                        vIds = fec.ToElementIds().ToList();
                    nodes = ElementDataService.Collect(doc, CollectScope.CurrentView, vIds, false);
                    total = vIds.Count;
                }
                // An empty tree ends the command as Cancelled, with a message naming the scope
                // that was used.
                if (nodes.Count == 0)
                { Msg.Show(scope == CollectScope.Selection
                      ? Lang.T("选择集中没有可枚举的实例","No instances in selection")
                      : Lang.T("当前视图没有可枚举的实例","No instances in this view"), "Evvorio"); return Result.Cancelled; }

                var levs = LevelLookup.NamesFor(doc, false);
                var vm = new FilterPlusViewModel(nodes, scope, total, levs);

                // —— 同一时间只允许打开一个窗口（硬幂等）：先把旧窗口/外部事件整体关掉 ——
                if (_window != null)
                {
                    // Closing the earlier window runs its Closed handler, which disposes the old
                    // events; errors from Close are ignored and the field is cleared anyway.
                    try { _window.Close(); } catch { }
                    _window = null;
                }

                // Apply clicks never touch the document directly: ApplyRequested raises a queued
                // external event, and the handler sends its status text back through OnResult.
                _applyHandler = new FilterPlusApplyHandler { ViewModel = vm, OnResult = s => vm.SetStatus(s) };
                _applyEvent = SafeEvent.Create(_applyHandler);
                vm.ApplyRequested += () => SafeEvent.RaiseQueued(_applyEvent);
                // The delegates read WholeModel and ShowLevel when Revit actually runs the event,
                // so the toggles' current state is used rather than their state at creation.
                _refreshHand = new FilterPlusRefreshHandler
                {
                    IsWholeModel = () => vm.WholeModel,
                    IsShowLevel  = () => vm.ShowLevel,
                    OnRefreshed = (rn, rs, rt, rl) =>
                    {
                        // The handler runs on Revit's thread, so Dispatcher.Invoke moves the
                        // rebuilt data onto the window's thread; if the window is already closed,
                        // the null check drops the result.
                        _window?.Dispatcher.Invoke(() => vm.ApplyRefreshedData(rn, rs, rt, rl));
                    }
                };
                _refreshEv = SafeEvent.Create(_refreshHand);
                vm.RefreshRequested += () => SafeEvent.RaiseQueued(_refreshEv);
                _window = new FilterPlusWindow(vm);
                // A handle is created before Owner is set, so the window is owned by Revit's main
                // window and stays above it.
                new System.Windows.Interop.WindowInteropHelper(_window).EnsureHandle();
                new System.Windows.Interop.WindowInteropHelper(_window).Owner = app.MainWindowHandle;
                // Closing disposes both events and nulls every static field, so the next run
                // starts from nothing.
                _window.Closed += (s, e) =>
                {
                    _applyEvent?.Dispose(); _applyEvent = null; _applyHandler = null;
                    _refreshEv?.Dispose(); _refreshEv = null; _refreshHand = null;
                    _window = null;
                };
                _window.Show();
                return Result.Succeeded;
            }
            catch (OpEx) { return Result.Cancelled; }
            catch (System.Exception ex)
            { message = ex.Message; return Result.Failed; }
        }
    }
}
