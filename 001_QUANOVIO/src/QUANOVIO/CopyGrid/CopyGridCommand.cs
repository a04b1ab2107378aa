using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.CopyGrid
{
    /// <summary>
    /// Opens the Copy Grid window with its handler and event. The window sets Revit's main window
    /// as its owner itself. A second run brings the open window forward.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CopyGridCommand : IExternalCommand
    {
        private static GridCopyWindow? _window;
        private static ExternalEvent? _extEvent;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (_window?.IsLoaded == true && !DocBinding.ReleaseIfStale(_window))
                {
                    WindowHelper.Restore(_window);
                    return Result.Succeeded;
                }

                _extEvent?.Dispose();
                var handler = new GridCopyExternalEventHandler();
                _extEvent = SafeEvent.Create(handler);
                _window = new GridCopyWindow(commandData.Application, _extEvent, handler);
                _window.Closed += (s, e) =>
                {
                    _extEvent?.Dispose();
                    _extEvent = null;
                    _window = null;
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
