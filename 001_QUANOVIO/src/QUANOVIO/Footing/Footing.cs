/*
 * A Revit external command that opens the footing tool as one modeless window, or brings back the
 * one already open. Before anything else it checks the license, and it returns Cancelled if that
 * check fails. The window, its event handler and its ExternalEvent live in static fields, so they
 * survive between runs of the command. A fresh set is built when there is no window, when the
 * window is not loaded, or when DocBinding.ReleaseIfStale returns true. The window's Closed
 * handler clears all three fields, so the next run starts clean.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.Footing
{
    public class FootingPlacementResult
    {
        public int Total { get; set; }
        public int New_ { get; set; }
        public int Duplicate { get; set; }
    }

    [Transaction(TransactionMode.Manual)]
    public class FootingCommand : IExternalCommand
    {
        /// <summary>
        /// Static, so a second click of the command finds the open window instead of creating
        /// another.
        /// </summary>
        private static FootingWindow?       currentWindow;
        private static FootingEventHandler? handler;
        private static ExternalEvent?       externalEvent;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (!License.LicenseGuard.VerifyPaid()) return Result.Cancelled;
                if (currentWindow == null || !currentWindow.IsLoaded
                    || DocBinding.ReleaseIfStale(currentWindow))
                {
                    (externalEvent as IDisposable)?.Dispose();
                    handler        = new FootingEventHandler();
                    externalEvent  = SafeEvent.Create(handler);
                    currentWindow  = new FootingWindow(externalEvent, handler);

                    // The native handle is created before Show so that Revit's main window can be
                    // set as owner, which keeps the tool window above Revit.
                    var helper = new System.Windows.Interop.WindowInteropHelper(currentWindow);
                    helper.EnsureHandle();
                    helper.Owner = commandData.Application.MainWindowHandle;

                    currentWindow.Closed += (s, ev) =>
                    {
                        (externalEvent as IDisposable)?.Dispose();
                        externalEvent = null;
                        handler       = null;
                        currentWindow = null;
                    };

                    // Action is set before the raise so the queued event carries LoadData.
                    handler.Action = FootingAction.LoadData;
                    SafeEvent.RaiseQueued(externalEvent);

                    currentWindow.Show();
                }
                else
                {
                    WindowHelper.Restore(currentWindow);
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception becomes Failed, with its text passed back through the ref message.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
