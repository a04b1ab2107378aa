/*
 * Runs a Revit grid pick as an external event and reports the result through callbacks. Execute
 * hides the owning UI, lets the user pick several grids, restores the UI, and always ends by
 * calling OnPicked with the distinct ids and a status text. A cancelled pick reports null ids and
 * null status. Any other failure reports null ids and the exception message, and a missing active
 * document reports null for both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace QUANOVIO.ParameterFill.Handlers
{
    public class PickGridsHandler : IExternalEventHandler
    {

        /// <summary>
        /// Called exactly once per Execute, whatever the outcome, from the outer finally.
        /// Exceptions it throws are swallowed so they do not escape the event.
        /// </summary>
        public Action<List<ElementId>, string> OnPicked { get; set; }
        public Action OnRequestHide { get; set; }
        public Action OnRequestShow { get; set; }

        public string GetName() { return "QUANOVIO.ParameterFill.PickGrids"; }

        public void Execute(UIApplication app)
        {
            List<ElementId> ids = null;
            string status = null;
            try
            {
                var uidoc = app.ActiveUIDocument;
                if (uidoc == null) return;

                // The hide and show callbacks are paired by the inner finally, so the UI comes
                // back even if picking throws.
                if (OnRequestHide != null) OnRequestHide();
                try
                {
                    try
                    {
                        var refs = uidoc.Selection.PickObjects(
                            ObjectType.Element, new GridSelectionFilter2(),
                                                QUANOVIO.Shared.Lang.T("Pick grids used as reference",
                                                                       "Grille di riferimento per la posizione"));
                        // Drops invalid ids and duplicates. An empty pick still yields an empty
                        // list, which counts as a result and not as a cancel.
                        ids = refs == null ? null
                            : refs.Select(r => r.ElementId).Where(id => id != ElementId.InvalidElementId)
                                  .Distinct().ToList();
                        if (ids == null) ids = new List<ElementId>();
                        status = string.Format(QUANOVIO.Shared.Lang.T("Picked {0}", "Selez. {0}"), ids.Count);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { ids = null; }
                }
                finally { if (OnRequestShow != null) OnRequestShow(); }
            }
            catch (Exception ex) { ids = null; status = ex.Message; }
            finally { try { if (OnPicked != null) OnPicked(ids, status); } catch { } }
        }

        /// <summary>
        /// Only whole Grid elements can be picked. Sub-element references are refused.
        /// </summary>
        private class GridSelectionFilter2 : ISelectionFilter
        {
            public bool AllowElement(Element e) { return e is Grid; }
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }
    }
}
