/*
 * Opens one modeless contour-tool window per session and parents it to the Revit main window. A
 * second run restores the open window, unless DocBinding reports it stale. The close callback
 * clears the static reference so that the next run builds a fresh window.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.AutoContour
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AutoContourCommand : IExternalCommand
    {
        /// <summary>
        /// Kept across command invocations so that repeated runs reach the same open window; it is
        /// null when no window is open.
        /// </summary>
        private static AutoContourWindow _instance;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uiApp = commandData.Application;

                // 모델리스 — 중복 인스턴스 방지.
                if (_instance != null && _instance.IsLoaded && !QUANOVIO.Shared.DocBinding.ReleaseIfStale(_instance))
                {
                    QUANOVIO.Shared.WindowHelper.Restore(_instance);
                    return Result.Succeeded;
                }
                _instance = null; // 닫혔으면 참조 정리(Closed에서도 정리)

                var handler = new AutoContourHandler();

                _instance = new AutoContourWindow(
                    QUANOVIO.Shared.SafeEvent.Create(handler), handler,
                    () => _instance = null);
                // The Owner can be set through the interop helper only once a handle exists, which
                // EnsureHandle creates before Show; the window then stays above Revit as an owned
                // window.
                var helper = new System.Windows.Interop.WindowInteropHelper(_instance);
                helper.EnsureHandle();
                helper.Owner = uiApp.MainWindowHandle;
                _instance.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = QUANOVIO.Shared.Lang.T("등고선(지형) 도구 오류: {0}", "Auto Contour error: {0}") + ex.Message;
                return Result.Failed;
            }
        }

    }
}
