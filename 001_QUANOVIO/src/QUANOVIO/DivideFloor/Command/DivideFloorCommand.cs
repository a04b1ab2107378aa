/*
 * Opens one modeless floor-dividing window per session. Execute checks the license, then restores
 * the existing loaded window unless DocBinding.ReleaseIfStale returns true; otherwise it builds a
 * new window through CreateWindow, parents it to Revit's main window and shows it. CreateWindow
 * pairs each of four handlers with an external event made by SafeEvent.Create and passes both to
 * the window, so window actions can run work in Revit's API context.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Interop;
using QUANOVIO.DivideFloor.Events;
using QUANOVIO.DivideFloor.UI;
using QUANOVIO.Shared;
using QUANOVIO.License;

namespace QUANOVIO.DivideFloor.Command
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DivideFloorCommand : IExternalCommand
    {
        /// <summary>
        /// Static so a later run of the command finds the window already open; the Closed handler
        /// resets it to null.
        /// </summary>
        private static DivideFloorWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (!LicenseGuard.VerifyPaid()) return Result.Cancelled;

                // The early return happens only when the window is loaded and ReleaseIfStale
                // returns false; in every other case a fresh window replaces the reference.
                if (_window != null && _window.IsLoaded && !DocBinding.ReleaseIfStale(_window))
                {
                    WindowHelper.Restore(_window);
                    return Result.Succeeded;
                }

                UIApplication uiApp = commandData.Application;
                _window = CreateWindow(uiApp);

                var helper      = new WindowInteropHelper(_window);
                // EnsureHandle creates the native window before Owner ties it to Revit's main
                // window handle.
                helper.EnsureHandle();
                helper.Owner    = uiApp.MainWindowHandle;
                // Clearing the field on close makes the next run create a new window instead of
                // restoring a closed one.
                _window.Closed += (s, e) => _window = null;
                _window.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = Lang.T(Resources.Strings.bfg(), Resources.Strings.bfH()) + ex.Message;
                return Result.Failed;
            }
        }

        internal static DivideFloorWindow CreateWindow(UIApplication uiApp)
        {
            var selectFloorsHandler  = new SelectFloorsHandler();
            var loadLinksHandler     = new LoadLinksHandler();
            var executeDivideHandler = new ExecuteDivideHandler();
            var gridSelectionHandler = new GridSelectionHandler();

            var selectFloorsEvent  = SafeEvent.Create(selectFloorsHandler);
            var loadLinksEvent     = SafeEvent.Create(loadLinksHandler);
            var executeDivideEvent = SafeEvent.Create(executeDivideHandler);
            var gridSelectionEvent = SafeEvent.Create(gridSelectionHandler);

            // The divide handler is given a reference to the same event that runs it.
            executeDivideHandler.SelfEvent = executeDivideEvent;

            return new DivideFloorWindow(
                uiApp,
                selectFloorsHandler,  selectFloorsEvent,
                loadLinksHandler,     loadLinksEvent,
                executeDivideHandler, executeDivideEvent,
                gridSelectionHandler, gridSelectionEvent);
        }
    }
}
