/*
 * Revit command that keeps one modeless parameter-fill window across invocations. A loaded,
 * still-valid window is restored rather than rebuilt. Otherwise new selection and apply handlers
 * are wrapped in external events and passed to a new window owned by Revit's main window.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using QUANOVIO.ParameterFill.Handlers;
using QUANOVIO.ParameterFill.UI;
using System.Windows.Interop;

namespace QUANOVIO.ParameterFill.Commands;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class ParameterFillCommand : IExternalCommand
{
    /// <summary>
    /// Shared by all invocations. ResetWindow clears it so the next Execute builds a new window.
    /// </summary>
    private static ParameterFillWindow? _win;

    internal static void ResetWindow()
    {
        _win = null;
    }

    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        try
        {
            var uiApp = commandData.Application;

            // Reuse happens only while the window is loaded and ReleaseIfStale returns false. In
            // every other case the reference is cleared and a new window is built.
            if (_win != null && _win.IsLoaded && !DocBinding.ReleaseIfStale(_win))
            {
                WindowHelper.Restore(_win);
                return Result.Succeeded;
            }
            _win = null;

            var selHandler = new SelectElementsHandler();
            var applyHandler = new ApplyParameterHandler();
            var selectEvent = SafeEvent.Create(selHandler);
            var applyEvent = SafeEvent.Create(applyHandler);

            _win = new ParameterFillWindow(uiApp, selectEvent, selHandler, applyEvent, applyHandler);

            var helper = new WindowInteropHelper(_win);
            helper.EnsureHandle();
            helper.Owner = uiApp.MainWindowHandle;
            _win.Show();

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = Lang.T("Lỗi: " + ex.Message, "Error: " + ex.Message);
            return Result.Failed;
        }
    }
}
