/*
 * Runs a Revit command that first checks for a paid license, then keeps a single modeless window
 * open. If the window is still loaded and ReleaseIfStale returns false for it, that window is
 * restored; otherwise a new handler and external event pair and a new window are built. Code
 * holding the handler can set PendingAction and raise the event; Execute then runs the action in
 * Revit's API context. Closing the window disposes the event and clears all three static fields,
 * so the next run builds everything anew.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.License;

namespace QUANOVIO.GridTo2D
{
    public class RevitActionHandler : IExternalEventHandler
    {
        public Action<UIApplication> PendingAction { get; set; }

        public void Execute(UIApplication app)
        {
            // Any exception from the action is swallowed, and finally clears PendingAction, so a
            // set action runs at most once even when it throws.
            try { PendingAction?.Invoke(app); }
            catch (Exception) { }
            finally { PendingAction = null; }
        }

        public string GetName() => Resources.Strings.BZx();
    }

    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class GridTo2DCommand : IExternalCommand
    {
        private static GridTo2DWindow _window;
        private static RevitActionHandler _handler;
        private static ExternalEvent _event;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (!LicenseGuard.VerifyPaid()) return Result.Cancelled;

                UIApplication uiApp = commandData.Application;

                // The window is reused only when both checks pass; a stale or unloaded window
                // falls through to the creation path.
                if (_window != null && _window.IsLoaded
                    && !QUANOVIO.Shared.DocBinding.ReleaseIfStale(_window))
                {
                    QUANOVIO.Shared.WindowHelper.Restore(_window);
                    return Result.Succeeded;
                }

                // Any event left from a previous window is disposed before the new handler and
                // event pair replaces it.
                _event?.Dispose();
                _handler = new RevitActionHandler();
                _event   = QUANOVIO.Shared.SafeEvent.Create(_handler);

                _window = new GridTo2DWindow(uiApp, _event, _handler);

                var hwnd = new System.Windows.Interop.WindowInteropHelper(_window);
                // EnsureHandle creates the native handle before Show, so Owner can be set to
                // Revit's main window first.
                hwnd.EnsureHandle();
                hwnd.Owner = uiApp.MainWindowHandle;

                // Resetting the statics here is what makes the next Execute build a new window
                // instead of restoring a closed one.
                _window.Closed += (s, args) =>
                {
                    _event?.Dispose();
                    _event   = null;
                    _handler = null;
                    _window  = null;
                };

                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
