/*
 * Opens one modeless cutting window in Revit after a paid-license check. An already loaded window
 * is reused unless ReleaseIfStale releases it. A new window gets its own handler and external
 * event, is owned by Revit's main window, and clears the static reference when it closes.
 * Exceptions become a Failed result with the message filled in.
 */
using System;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoOpening;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class AutoOpeningProfileCommand : IExternalCommand
{
    private static AutoOpeningWindow? _win;

    public Result Execute(ExternalCommandData commandData, ref string message,
        ElementSet elements)
    {
        try
        {
            if (!License.LicenseGuard.VerifyPaid()) return Result.Cancelled;
            var uiApp = commandData.Application;

            // A loaded window that ReleaseIfStale does not release is brought to the front, so no
            // second window opens.
            if (_win is { IsLoaded: true } && !DocBinding.ReleaseIfStale(_win))
            {
                WindowHelper.Restore(_win);
                return Result.Succeeded;
            }
            _win = null;

            var handler = new OpeningEventHandler();
            var extEvent = SafeEvent.Create(handler);
            _win = new AutoOpeningWindow(extEvent, handler, true, () => { _win = null; });

            var interop = new WindowInteropHelper(_win);
            interop.EnsureHandle();
            interop.Owner = uiApp.MainWindowHandle;
            _win.Show();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = Lang.T("İç hata: ", "Error: ") + ex.Message;
            return Result.Failed;
        }
    }
}
