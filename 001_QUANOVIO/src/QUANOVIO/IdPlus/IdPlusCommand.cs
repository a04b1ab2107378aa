/*
 * Opens the IdPlus window from Revit after a paid-license check, keeping one window per session in
 * a static field. A loaded window is restored instead of duplicated unless
 * DocBinding.ReleaseIfStale returns true; then a new window gets a fresh handler and its external
 * event.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Result = Autodesk.Revit.UI.Result;
using QUANOVIO.Shared;
using QUANOVIO.License;

namespace QUANOVIO.IdPlus
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class IdPlusCommand : IExternalCommand
    {
        private static IdPlusWindow? _window;
        internal static IdPlusWindow? OpenWindow => _window != null && _window.IsLoaded ? _window : null;

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                if (!LicenseGuard.VerifyPaid())
                    return Result.Cancelled;
                var uiApp = commandData.Application;

                if (_window != null && _window.IsLoaded && !DocBinding.ReleaseIfStale(_window))
                {
                    WindowHelper.Restore(_window);
                    return Result.Succeeded;
                }

                var handler    = new IdPlusHandler();
                var extEvent   = SafeEvent.Create(handler);

                _window        = new IdPlusWindow(uiApp, extEvent, handler);

                // Clearing the field on close makes the next run build a new window rather than
                // restore a closed one.
                _window.Closed += (s, e) => _window = null;
                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Failures go back to Revit through the message parameter along with
                // Result.Failed.
                message = Lang.T("Ошибка запуска (Revit 2025): ", "Launch error (Revit 2025): ") + ex.Message;
                return Result.Failed;
            }
        }
    }
}
