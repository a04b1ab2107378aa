using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Interop;
using QUANOVIO.Divide.Events;
using QUANOVIO.Divide.UI;
using QUANOVIO.DivideCeiling.Events;
using QUANOVIO.DivideFloor.Events;
using QUANOVIO.Shared;
using QUANOVIO.License;

namespace QUANOVIO.Divide.Command
{
    /// <summary>
    /// Opens the one Divide window for floors, ceilings and walls together, gated like the three
    /// Divide commands it joins.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DivideCommand : IExternalCommand
    {
        private static DivideWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (!LicenseGuard.VerifyPaid()) return Result.Cancelled;

                if (_window != null && _window.IsLoaded && !DocBinding.ReleaseIfStale(_window))
                {
                    WindowHelper.Restore(_window);
                    return Result.Succeeded;
                }

                UIApplication uiApp = commandData.Application;
                _window = CreateWindow();

                var helper      = new WindowInteropHelper(_window);
                helper.EnsureHandle();
                helper.Owner    = uiApp.MainWindowHandle;
                _window.Closed += (s, e) => _window = null;
                _window.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        internal static DivideWindow CreateWindow()
        {
            var selectHandler    = new SelectElementsHandler();
            var gridHandler      = new GridSelectionHandler();
            var loadLinksHandler = new LoadLinksHandler();
            var floorHandler     = new ExecuteDivideHandler();
            var ceilingHandler   = new ExecuteDivideCeilingHandler();
            var convertHandler   = new ConvertCeilingsHandler();
            var wallHandler      = new QUANOVIO.DivideWall.ExecuteDivideHandler();

            var selectEvent    = SafeEvent.Create(selectHandler);
            var gridEvent      = SafeEvent.Create(gridHandler);
            var loadLinksEvent = SafeEvent.Create(loadLinksHandler);
            var floorEvent     = SafeEvent.Create(floorHandler);
            var ceilingEvent   = SafeEvent.Create(ceilingHandler);
            var convertEvent   = SafeEvent.Create(convertHandler);
            var wallEvent      = SafeEvent.Create(wallHandler);

            // The floor and ceiling handlers raise their own events again for the next stage or
            // the next ceiling, so each keeps a reference to it.
            floorHandler.SelfEvent   = floorEvent;
            ceilingHandler.SelfEvent = ceilingEvent;

            return new DivideWindow(
                selectHandler,    selectEvent,
                gridHandler,      gridEvent,
                loadLinksHandler, loadLinksEvent,
                floorHandler,     floorEvent,
                ceilingHandler,   ceilingEvent,
                convertHandler,   convertEvent,
                wallHandler,      wallEvent);
        }
    }
}
