/*
 * Opens the AI Connect queue window inside Revit and keeps the process-wide objects behind it.
 * Execute records the UI application, fetches the RpcServer singleton, and creates one RevitQueue
 * per process. It then shows a new window owned by Revit's main window or restores the existing
 * one. AutoStart and Shutdown start and stop the server apart from the window.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitBridge;
using QUANOVIO.Shared;

namespace QUANOVIO.AiConnect
{
    [Transaction(TransactionMode.Manual)]
    public class AiConnectCommand : IExternalCommand
    {
        private static QueueWindow queueWindow;
        private static QUANOVIO.Shared.RevitQueue revitQueue;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                App.UIApp = commandData.Application;
                RpcServer inst = RpcServer.GetInstance();
                if (revitQueue == null) revitQueue = new QUANOVIO.Shared.RevitQueue(global::Resources.Strings.kS());

                // Short-circuiting means ReleaseIfStale is called only for an existing, loaded
                // window, and a true result rebuilds it.
                if (queueWindow == null || !queueWindow.IsLoaded || QUANOVIO.Shared.DocBinding.ReleaseIfStale(queueWindow))
                {
                    queueWindow = new QueueWindow(inst, revitQueue);
                    WindowInteropHelper interop = new WindowInteropHelper(queueWindow);
                    // The Win32 handle has to exist before Owner can be set to Revit's main
                    // window.
                    interop.EnsureHandle();
                    interop.Owner = commandData.Application.MainWindowHandle;
                    // Clearing the field on close makes the next Execute build a new window.
                    queueWindow.Closed += (s, d) => queueWindow = null;
                    queueWindow.Show();
                }
                else
                {
                    WindowHelper.Restore(queueWindow);
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        public static void AutoStart()
        {
            // The server is started only when the setting is on, and a failure is swallowed so
            // loading continues.
            try { if (AppSettings.AutoStart) RpcServer.GetInstance().Start(); }
            catch { }
        }

        public static void Shutdown()
        {
            // Each step has its own try, so a failing Stop never skips disposing the queue.
            try { RpcServer.Instance?.Stop(); } catch { }
            try { revitQueue?.Dispose(); } catch { }
            revitQueue = null;
        }
    }
}
