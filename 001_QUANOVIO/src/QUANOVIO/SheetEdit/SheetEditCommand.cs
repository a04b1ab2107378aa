/*
 * Revit external command that opens a modeless sheet-edit window. It keeps at most one window
 * through static fields that last across runs. An existing loaded window is brought back instead
 * of opening a second one, unless DocBinding.ReleaseIfStale returns true. A new window gets a new
 * request handler and ExternalEvent, and both are dropped when the window closes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.SheetEdit.Views;
using QUANOVIO.SheetEdit.Handlers;
using QUANOVIO.Shared;
using System;


namespace QUANOVIO.SheetEdit
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SheetEditCommand : IExternalCommand
    {
        /// <summary>
        /// Static fields last across runs, so a second click can find the window that is already
        /// open.
        /// </summary>
        private static SheetEditWindow _window;
        private static SheetEditRequestHandler _handler;
        private static ExternalEvent _exEvent;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Returns Cancelled without opening anything when VerifyPaid fails.
                if (!License.LicenseGuard.VerifyPaid()) return Result.Cancelled;
                // A true result from ReleaseIfStale skips the restore, and a new window is built.
                if (_window != null && _window.IsLoaded && !Shared.DocBinding.ReleaseIfStale(_window))
                {
                    WindowHelper.Restore(_window);
                    return Result.Succeeded;
                }
                _handler = new SheetEditRequestHandler();
                // The event and handler are made before the window, which receives both.
                _exEvent = SafeEvent.Create(_handler);
                _window = new SheetEditWindow(_exEvent, _handler, commandData.Application, false);
                try
                {
                    // Makes the window handle now so Revit's main window can own it before Show.
                    var helper = new System.Windows.Interop.WindowInteropHelper(_window);
                    helper.EnsureHandle();
                    helper.Owner = commandData.Application.MainWindowHandle;
                }
                catch { }
                // Clears the statics and disposes the event on close, so the next run starts
                // again.
                _window.Closed += (s, e) => { _window = null; _exEvent?.Dispose(); _exEvent = null; _handler = null; };
                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit shows this message for a Failed result.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
