/*
 * Revit external command that opens the AutoPeel window without blocking Revit, after the
 * paid-licence check passes. Only one window is kept in a static field. Each new window gets its
 * own event handler, the external event wrapping that handler, and a callback that clears the
 * field when the window goes away.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using System.Windows.Interop;

namespace QUANOVIO.AutoPeel;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class AutoPeelCommand : IExternalCommand
{
    private static AutoPeelWindow? _window;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            if (!QUANOVIO.License.LicenseGuard.VerifyPaid())
                return Result.Cancelled;
            var app = commandData.Application;
            // If the window is still loaded and ReleaseIfStale returns false, the existing window
            // is restored instead of opening a second one. Otherwise the field is cleared and a
            // fresh window is built.
            if (_window != null && _window.IsLoaded && !DocBinding.ReleaseIfStale(_window))
            {
                WindowHelper.Restore(_window);
                return Result.Succeeded;
            }
            _window = null;

            var handler = new PeelEventHandler();
            _window = new AutoPeelWindow(SafeEvent.Create(handler), handler, () => _window = null);
            var helper = new WindowInteropHelper(_window);
            helper.EnsureHandle();
            // Making Revit's main window the owner keeps the modeless window tied to Revit rather
            // than floating as an unrelated top-level window.
            helper.Owner = app.MainWindowHandle;
            _window.Show();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = Lang.T("명령 실행 오류: ", "Command error: ") + ex.Message;
            return Result.Failed;
        }
    }
}
