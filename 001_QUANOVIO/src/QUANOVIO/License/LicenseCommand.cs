/*
 * Revit command that shows the license dialog modally and unlocks the paid UI straight away if the
 * status went from anything other than Licensed to Licensed while the dialog was open. It compares
 * LicenseManager.Check before and after the dialog, so the dialog only has to change what Check
 * reads.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Interop;
using Diagnostics;

namespace QUANOVIO.License
{
    [Transaction(TransactionMode.Manual)]
    public class LicenseCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                // Exceptions from the dialog flow become the failure message Revit reports.
                return ShowLicenseDialog(commandData);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        private static Result ShowLicenseDialog(ExternalCommandData commandData)
        {
            var uiApp = commandData.Application;

            // This snapshot is passed to the dialog and kept for the comparison after the dialog
            // closes.
            var wasUnlicensed = LicenseManager.Check();

            var win = new LicenseDialog(wasUnlicensed);
            try
            {
                var ownerHandle = uiApp.MainWindowHandle;
                // An owner is set only when Revit's main handle is non-zero. Owner errors are
                // ignored, so the dialog still shows, just without an owner.
                if (ownerHandle != IntPtr.Zero)
                {
                    var helper = new WindowInteropHelper(win);
                    helper.Owner = ownerHandle;
                }
            }
            catch
            {
                // ignore owner errors
            }

            // ShowDialog blocks until the window closes, so the Check below sees whatever the
            // dialog changed.
            win.ShowDialog();

            // หลังปิด dialog แล้ว: ถ้าเดิมไม่ได้ ไลเซนส์ แล้วตอนนี้ ได้แล้ว → เปิดโหมดจริงทันที
            try
            {
                var nowInfo = LicenseManager.Check();
                // All three conditions must hold: a status other than Licensed before, Licensed
                // now, and an existing App instance. A Licensed-to-Licensed run does nothing here.
                if (wasUnlicensed.Status != LicenseStatus.Licensed &&
                    nowInfo.Status == LicenseStatus.Licensed &&
                    App.Instance != null)
                {
                    // build tabs ขยายจริง
                    App.Instance.BuildFeatureUiAtRuntime(uiApp);
                    // This runs after the runtime UI build and before the chat key reset. If any
                    // of these steps throws, the later steps and the success message are skipped
                    // silently by the catch.
                    App.Instance.SetPaidUnlocked(true);
                    QUANOVIO.Chat.ChatService.ResetUserKey();

                    // แสดงข้อความ success
                    MessageDialog.Show(
                        MessageDialog.DialogKind.Success,
                        QUANOVIO.Shared.Lang.T("🎉 ยินดีต้อนรับสู่ CassledBlocks 2026", "🎉 Welcome to CassledBlocks 2026"),
                        QUANOVIO.Shared.Lang.T("ลงทะเบียนสำเร็จ พร้อมใช้งานเต็มรูปแบบทันที",
                                                "Registration successful — full features ready"),
                        uiApp.MainWindowHandle,
                        null,
                        null);
                }
            }
            catch
            {
                // ignore runtime build errors
            }

            // Succeeded is returned whether or not the license changed; only an exception before
            // this point fails the command.
            return Result.Succeeded;
        }
    }
}
