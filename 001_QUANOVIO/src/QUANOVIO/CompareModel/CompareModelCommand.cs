/*
 * Shows one modeless compare window at a time: a repeat run restores the open window; otherwise it
 * creates a dispatcher with its own external event, hands it to the window, parents the window to
 * Revit's main window and disposes the event on close.
 */
using System;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Geometry;
using QUANOVIO.Shared;

namespace QUANOVIO.CompareModel;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class CompareModelCommand : IExternalCommand
{
    private static CompareModelWindow? _window;
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try {
            App.UIApp = commandData.Application;
            if (_window != null && _window.IsLoaded) { WindowHelper.Restore(_window); return Result.Succeeded; }
            var q = new ActionDispatcher();
            var sharedEvent = SafeEvent.Create(q);
            // Set before the window exists, since Enqueue raises this event.
            q.QueuedEvent = sharedEvent;
            _window = new CompareModelWindow(q, commandData.Application.ActiveUIDocument?.Document?.PathName);
            var interop = new WindowInteropHelper(_window);
            interop.Owner = commandData.Application.MainWindowHandle;
            // Clearing _window lets the next run build a new window.
            _window.Closed += (s, _) => { try { sharedEvent.Dispose(); } catch { /* ignore errors - cleanup handler */ } _window = null; };
            _window.Show();
            return Result.Succeeded;
        }
        catch (Exception ex) { message = ex.Message; return Result.Failed; }
    }
}
