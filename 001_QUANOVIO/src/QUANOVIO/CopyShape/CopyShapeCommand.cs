/*
 * Opens one modeless CopyShapeWindow at a time and lets it pick Revit elements through
 * external-event handlers. The command keeps the window in a static field and brings it back while
 * it stays loaded and is not released as stale. Otherwise it builds a new window owned by Revit's
 * main window. Each pick handler needs Window assigned first. It runs a selection prompt in
 * Revit's API context and passes the picked elements to the window on its UI thread through
 * Dispatcher.Invoke. When the user cancels, the handler shows the window again; any other error is
 * reported through SetStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.CopyShape;
using QUANOVIO.Shared;

namespace QUANOVIO.CopyShape
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CopyShapeCommand : IExternalCommand
    {
        /// <summary>
        /// Static so one window outlives single command runs; the Closed handler resets it to null.
        /// </summary>
        private static CopyShapeWindow _win;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Reuse needs all three checks to pass: the window exists, it is loaded, and
                // ReleaseIfStale returns false. If ReleaseIfStale returns true, control falls
                // through and a new window replaces the reference.
                if (_win != null && _win.IsLoaded && !DocBinding.ReleaseIfStale(_win))
                {
                    WindowHelper.Restore(_win);
                    return Result.Succeeded;
                }
                _win = new CopyShapeWindow(commandData.Application);
                var interopHelper = new System.Windows.Interop.WindowInteropHelper(_win);
                // The HWND must exist before the Win32 Owner can be set, and Show has not run yet
                // at this point.
                interopHelper.EnsureHandle();
                // Making Revit's main window the owner keeps this modeless window above it.
                interopHelper.Owner = commandData.Application.MainWindowHandle;
                // Clearing the static field on close makes the next Execute build a fresh window
                // instead of restoring a closed one.
                _win.Closed += (s, d) => _win = null;
                // Show, not ShowDialog, so Execute returns at once and Revit stays usable while
                // the window is open.
                _win.Show();
                return Result.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }
}

namespace App.Failures
{
    sealed class SupportedElementFilter : ISelectionFilter
    {
        /// <summary>
        /// Accepts whole elements that ShapeHelper.IsSupported allows and rejects every sub-element
        /// reference.
        /// </summary>
        public bool AllowElement(Element elem) => ShapeHelper.IsSupported(elem);
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    sealed class CategoryElementFilter : ISelectionFilter
    {
        private readonly ElementId _categoryId;
        public CategoryElementFilter(ElementId categoryId) => _categoryId = categoryId;
        public bool AllowElement(Element elem) => elem?.Category?.Id == _categoryId;
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    sealed class PickElementHandler : IExternalEventHandler
    {
        private CopyShapeWindow _window;
        public CopyShapeWindow Window { get => _window; set => _window = value; }

        /// <summary>
        /// Window must be set before the event is raised. If it is null, a pick still happens but
        /// its result is dropped.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                // PickObject blocks until the user clicks an element that passes the filter.
                // Pressing Escape throws OperationCanceledException, which the first catch handles
                // by restoring the window.
                Reference pickedRef = uiDoc.Selection.PickObject(ObjectType.Element, new SupportedElementFilter(), Lang.T("Click an element to use as source", "點選一個元素作為來源"));
                Element pickedElement = uiDoc.Document.GetElement(pickedRef);
                // Dispatcher.Invoke moves the call onto the WPF thread that owns the window,
                // because this handler runs on Revit's API thread.
                _window?.Dispatcher.Invoke(delegate { Window.SetSource(pickedElement); });
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { _window?.Dispatcher.Invoke(RestoreWindow); }
            catch (Exception ex) { _window?.Dispatcher.Invoke(delegate { Window.SetStatus(Lang.T("Error: " + ex.Message, "錯誤：" + ex.Message), isError: true); Window.Show(); Window.Activate(); }); }
        }

        public string GetName() => "CopyShape_PickSource";
        /// <summary>
        /// Used by the cancel path to show the window again and give it focus, so the user can
        /// return to it after leaving the prompt.
        /// </summary>
        private void RestoreWindow() { Window.Show(); Window.Activate(); }
    }

    sealed class PickElementsHandler : IExternalEventHandler
    {
        private CopyShapeWindow _window;
        private ElementId _sourceCategoryId;
        public CopyShapeWindow Window { get => _window; set => _window = value; }
        public ElementId SourceCategoryId { get => _sourceCategoryId; set => _sourceCategoryId = value; }

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                // With a valid SourceCategoryId, for example the category of a picked wall, only
                // elements of that category can be picked. With a null or invalid id, any element
                // ShapeHelper supports can be picked.
                ISelectionFilter filter = ((!(SourceCategoryId != null) || !(SourceCategoryId != ElementId.InvalidElementId)) ? ((ISelectionFilter)new SupportedElementFilter()) : ((ISelectionFilter)new CategoryElementFilter(SourceCategoryId)));
                // The prompt uses the same test as the filter, so it names the category exactly
                // when picking is restricted to it.
                string text = ((SourceCategoryId != null && SourceCategoryId != ElementId.InvalidElementId) ? Lang.T(ShapeHelper.CategoryLabelById(SourceCategoryId) + " elements — click target(s)", Resources.Strings.BUh() + ShapeHelper.CategoryLabelById(SourceCategoryId) + " 元素 — 點選目標") : Lang.T("Click target element(s) to paint", "點選套用的目標元素"));
                // PickObjects allows several picks and returns them once the user finishes. Escape
                // throws OperationCanceledException instead.
                IList<Reference> pickedRefs = uiDoc.Selection.PickObjects(ObjectType.Element, filter, text);
                // Turns each reference into its element in the active document before handing the
                // list to the window.
                List<Element> pickedElements = pickedRefs.Select((Reference r) => uiDoc.Document.GetElement(r)).ToList();
                _window?.Dispatcher.Invoke(delegate { Window.SetTargets(pickedElements); });
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { _window?.Dispatcher.Invoke(RestoreWindow); }
            catch (Exception ex) { _window?.Dispatcher.Invoke(delegate { Window.SetStatus(Lang.T("Error: " + ex.Message, "錯誤：" + ex.Message), isError: true); Window.Show(); Window.Activate(); }); }
        }

        public string GetName() => "CopyShape_PickTargets";
        private void RestoreWindow() { Window.Show(); Window.Activate(); }
    }
}
