/*
 * Revit external command that keeps one find-view window in a static field and reuses it across
 * runs. A run shows that window again if it is still usable, and otherwise builds a new window
 * owned by Revit's main window. Any exception is passed back to Revit as the failure message.
 */
using System;
using System.Windows;
using QUANOVIO.Shared;
using System.Windows.Interop;
using System.IO.Compression;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace QUANOVIO.FindView
{
    // ── 外部命令入口 ────────────────────────────────
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class FindViewCommand : IExternalCommand
    {
        private static FindViewWindow _currentWindow = null!;

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            var uiApp = commandData.Application;
            try
            {
                // A new window is built when none is tracked, when the tracked one is not loaded,
                // or when DocBinding.ReleaseIfStale returns true for it.
                if (_currentWindow == null || !_currentWindow.IsLoaded || DocBinding.ReleaseIfStale(_currentWindow))
                {
                    _currentWindow = new FindViewWindow(uiApp);
                    var helper      = new WindowInteropHelper(_currentWindow);
                    // EnsureHandle creates the Win32 handle before Show, so the owner can be set
                    // to Revit's main window first.
                    helper.EnsureHandle();
                    helper.Owner    = uiApp.MainWindowHandle;
                    // Clearing the field on close makes the next run build a fresh window.
                    _currentWindow.Closed += (s, e) => { _currentWindow = null!; };
                    _currentWindow.Show();
                }
                else
                {
                    WindowHelper.Restore(_currentWindow);
                }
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
