using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.License;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoAttach
{
    /// <summary>
    /// 자동 부착 명령 진입점.
    /// ExternalEvent(비모달) 패턴: Revit을 자유롭게 조작하면서 벽 선택과 부착을 수행.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AutoAttachCommand : IExternalCommand
    {
        // 중복 명령 실행 시 창 겹침 방지.
        private static AutoAttachWindow? Instance;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Without a paid licence the command ends as Cancelled and sets no message.
                if (!LicenseGuard.VerifyPaid()) return Result.Cancelled;

                UIApplication uiApp = commandData.Application;

                // 이미 열려 있으면 새 창 대신 기존 창으로 포커스.
                // 도큐먼트 전환 후 남은 '다른 문서'의 창은 참조 해제 → 현재 문서에서 다시 생성.
                if (Instance != null && Instance.IsLoaded)
                {
                    // When the window is not released, it is brought back and no second handler or
                    // event is created.
                    if (!DocBinding.ReleaseIfStale(Instance))
                    {
                        WindowHelper.Restore(Instance);
                        return Result.Succeeded;
                    }
                }
                // Also reached when the old window has closed, so a new one is built.
                Instance = null;

                var handler = new AttachEventHandler();
                ExternalEvent exEvent = SafeEvent.Create(handler);

                // Levels and links are gathered once here. Without an active document, both lists
                // are empty.
                AttachEventHandler.CollectLevelsAndLinks(uiApp.ActiveUIDocument?.Document, out var levels, out var links);
                // The close callback clears Instance, so the next run opens a new window.
                Instance = new AutoAttachWindow(exEvent, handler, () => Instance = null, levels, links, uiApp);

                var helper = new System.Windows.Interop.WindowInteropHelper(Instance);
                helper.EnsureHandle();
                // The Revit main window owns this window, so it stays above Revit. Show is
                // non-modal and the command returns at once.
                helper.Owner = uiApp.MainWindowHandle;
                Instance.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = Lang.T("자동부착 실패: ", "Auto attach failed: ") + ex.Message;
                return Result.Failed;
            }
        }
    }
}
