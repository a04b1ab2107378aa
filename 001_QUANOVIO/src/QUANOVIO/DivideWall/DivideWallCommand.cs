/*
 * A Revit command opens one modeless wall-division window owned by Revit's main window, and the
 * handlers it drives are created along with it. The static window field keeps a single instance: a
 * loaded window that DocBinding.ReleaseIfStale does not release is restored instead of being
 * rebuilt. CreateWindow pairs each handler with its ExternalEvent and hands both to the window.
 * SelectWallsHandler runs wall picking when its event is raised and passes the result back on the
 * window's dispatcher.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.License;
using QUANOVIO.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace QUANOVIO.DivideWall
{
    [Transaction(TransactionMode.Manual)]
    public class DivideWallCommand : IExternalCommand
    {
        /// <summary>
        /// Shared across runs of the command; the Closed handler resets it to null.
        /// </summary>
        private static DivideWallWindow window = null;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // When VerifyPaid fails the command returns Cancelled and shows nothing.
                if (!LicenseGuard.VerifyPaid())
                    return Result.Cancelled;
                if (window != null && window.IsLoaded && !DocBinding.ReleaseIfStale(window))
                {
                    WindowHelper.Restore(window);
                    return Result.Succeeded;
                }
                window = CreateWindow();
                // The handle is created before Show, so that Owner can be set to Revit's main
                // window and the window stays above it.
                WindowInteropHelper windowInteropHelper = new WindowInteropHelper(window);
                windowInteropHelper.EnsureHandle();
                windowInteropHelper.Owner = commandData.Application.MainWindowHandle;
                // Clearing the field lets the next run build a fresh window.
                window.Closed += delegate
                {
                    window = null;
                };
                window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit receives the prefixed text plus the exception message, together with
                // Failed.
                message = Lang.T(global::Resources.Strings.bQI(), global::Resources.Strings.bQi()) + ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Each handler is paired with the event that runs it, and both go to the window, so it can
        /// raise an event and then read or hook the handler.
        /// </summary>
        internal static DivideWallWindow CreateWindow()
        {
            SelectWallsHandler selectHandler = new SelectWallsHandler();
            LoadLinksHandler loadHandler = new LoadLinksHandler();
            ExecuteDivideHandler divideHandler = new ExecuteDivideHandler();
            GridSelectionHandler gridSelectHandler = new GridSelectionHandler();
            ExternalEvent extEvent = SafeEvent.Create(selectHandler);
            ExternalEvent loadEvent = SafeEvent.Create(loadHandler);
            ExternalEvent divideEvent = SafeEvent.Create(divideHandler);
            ExternalEvent gridSelectEvent = SafeEvent.Create(gridSelectHandler);
            return new DivideWallWindow(extEvent, selectHandler, loadEvent, loadHandler, divideEvent, divideHandler, gridSelectEvent, gridSelectHandler);
        }
    }

    /// <summary>
    /// Picking accepts only wall elements; AllowReference returns false, so no sub-element
    /// reference is accepted.
    /// </summary>
    public class WallSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            return elem is Wall;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }

    public class SelectWallsHandler : IExternalEventHandler
    {
        /// <summary>
        /// Each Execute replaces this with the latest pick and does not append to it.
        /// </summary>
        private List<Wall> walls = new List<Wall>();
        private DivideWallWindow window = null;

        public List<Wall> SelectedWalls
        {
            get
            {
                return walls;
            }
            private set
            {
                walls = value;
            }
        }

        public DivideWallWindow Window
        {
            get { return window; }
            set { window = value; }
        }

        /// <summary>
        /// PickObjects throws when the user cancels. The catch leaves the list empty, so the window
        /// is still told, with no walls. Picked references that do not resolve to a Wall are
        /// dropped.
        /// </summary>
        public void Execute(UIApplication app)
        {
            UIDocument activeUIDocument = app.ActiveUIDocument;
            List<Wall> list = new List<Wall>();
            try
            {
                IList<Reference> source = activeUIDocument.Selection.PickObjects(ObjectType.Element, (ISelectionFilter)new WallSelectionFilter(), Lang.T(global::Resources.Strings.bQJ(), global::Resources.Strings.bQj()));
                list = source.Select((Reference reference) => activeUIDocument.Document.GetElement(reference) as Wall).Where((Wall wall) => wall != null).ToList();
            }
            catch
            {
            }
            SelectedWalls = list;
            // Invoke runs the callback on the window's UI thread and waits for it to finish; it is
            // skipped when no window is attached.
            Window?.Dispatcher.Invoke(delegate
            {
                Window.OnWallsSelected(list);
            });
        }

        public string GetName()
        {
            return global::Resources.Strings.bQK();
        }
    }
}
