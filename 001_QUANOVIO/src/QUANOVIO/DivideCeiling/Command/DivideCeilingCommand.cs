/*
 * Runs a license-gated Revit command that opens the divide-ceiling window as a modeless window
 * owned by Revit's main window. One window is kept in a static field shared across runs. A later
 * run brings that window back unless DocBinding.ReleaseIfStale reports it stale, in which case a
 * new window replaces it. CreateWindow builds six handlers and wraps each in its own SafeEvent. It
 * links the two divide handlers to their own events, then passes every handler and event pair to
 * the window.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.DivideCeiling.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.DivideCeiling.Command
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DivideCeilingCommand : IExternalCommand
    {
        /// <summary>
        /// Shared across every run of the command; it is null while no window is open, and the
        /// Closed handler sets it back to null.
        /// </summary>
        private static DivideCeilingWindow? _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // A failed license check returns Cancelled with no message, so no error is
                // reported.
                if (!License.LicenseGuard.VerifyPaid())
                    return Result.Cancelled;
                // Reuse existing window if it is still loaded.
                if (_window != null && _window.IsLoaded)
                {
                    // The existing window is restored and reused only when ReleaseIfStale returns
                    // false; otherwise execution falls through and a new window is built.
                    if (!DocBinding.ReleaseIfStale(_window))
                    {
                        WindowHelper.Restore(_window);
                        return Result.Succeeded;
                    }
                }

                _window = CreateWindow(commandData.Application);
                var hwnd = new System.Windows.Interop.WindowInteropHelper(_window);
                // EnsureHandle creates the native handle before Show, so Owner can be set now and
                // the window opens already parented to Revit.
                hwnd.EnsureHandle();
                hwnd.Owner = commandData.Application.MainWindowHandle;

                // Release the shared static on close so the next command
                // doesn't see a stale reference.
                _window.Closed += static (_, _) => _window = null;

                // Show is modeless, so Execute returns Succeeded while the window stays open.
                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit receives any exception text through the ref message parameter together
                // with the Failed result.
                message = Lang.T("Error: ", "ข้อผิดพลาด: ") + ex.Message;
                return Result.Failed;
            }
        }

        internal static DivideCeilingWindow CreateWindow(UIApplication rvt)
        {
            var selectHandler = new Events.SelectCeilingsHandler();
            var convertHandler = new Events.ConvertCeilingsHandler();
            var loadLinksHandler = new Shared.LoadLinksHandler();
            var divideFloorHandler = new DivideFloor.Events.ExecuteDivideHandler();
            var divideCeilingHandler = new Events.ExecuteDivideCeilingHandler();
            var gridSelectionHandler = new Shared.GridSelectionHandler();

            var selectEvent = SafeEvent.Create(selectHandler);
            var convertEvent = SafeEvent.Create(convertHandler);
            var loadLinksEvent = SafeEvent.Create(loadLinksHandler);
            var divideFloorEvent = SafeEvent.Create(divideFloorHandler);
            var divideCeilingEvent = SafeEvent.Create(divideCeilingHandler);
            var gridSelectionEvent = SafeEvent.Create(gridSelectionHandler);

            // Wire self-events for re-dispatch
            divideFloorHandler.SelfEvent = divideFloorEvent;
            divideCeilingHandler.SelfEvent = divideCeilingEvent;

            // The handlers and events are passed in matched pairs, and their order must follow the
            // constructor's parameter order.
            return new DivideCeilingWindow(rvt,
                selectHandler, selectEvent,
                convertHandler, convertEvent,
                loadLinksHandler, loadLinksEvent,
                divideFloorHandler, divideFloorEvent,
                divideCeilingHandler, divideCeilingEvent,
                gridSelectionHandler, gridSelectionEvent);
        }
    }
}
