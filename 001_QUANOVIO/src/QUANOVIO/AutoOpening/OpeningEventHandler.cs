using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoOpening
{
    /// <summary>External event that runs the selection / opening cut on Revit's main
    /// thread. Raising it from the modeless window lets the user keep the window open
    /// and run repeatedly.</summary>
    public class OpeningEventHandler : IExternalEventHandler
    {
        /// <summary>What the next event invocation should do.</summary>
        public OpeningAction Action = OpeningAction.PickWalls;

        /// <summary>Which solid-removal method cuts the openings.</summary>
        public bool ProfileMethod = false;

        /// <summary>Dimension/offset/sill/existing-behaviour choices for this cut.</summary>
        public OpeningOptions Options;

        /// <summary>Fired just before the pick-walls prompt starts, so the window can
        /// get out of the way.</summary>
        public Action OnRequestHide;

        /// <summary>Fired when the pick-walls prompt ends (however), so the window
        /// can come back.</summary>
        public Action OnRequestShow;

        /// <summary>Fired once the wall pick has resolved, with the wall count and the
        /// failure message to show in the window (null = nothing to say).</summary>
        public Action<int, string> OnSelected;

        /// <summary>Fired when a run finishes, success or failure.</summary>
        public Action<OpeningCutService.Outcome> OnRun;

        /// <summary>
        /// Runs on Revit's main thread. After the pick-walls branch, every path reports through
        /// OnRun exactly once, including exceptions, so the window always gets an outcome back.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                if (uidoc == null) return;
                Document doc = uidoc.Document;

                if (Action == OpeningAction.PickWalls)
                {
                    PickWalls(uidoc, doc);
                    return;
                }

                // Ids are resolved against the current document on each run; ids that no longer
                // resolve, or resolve to non-walls, drop out here.
                List<Wall> walls = WallIds
                    .Select(id => doc.GetElement(id))
                    .OfType<Wall>()
                    .ToList();

                if (walls.Count == 0)
                {
                    // Fall back to whatever is currently selected, so a wall can be
                    // picked by clicking it directly as well as via the prompt.
                    List<Autodesk.Revit.DB.Element> elems = uidoc.Selection.GetElementIds()
                        .Select(id => doc.GetElement(id)).ToList();
                    walls = elems.OfType<Wall>().ToList();
                }

                if (walls.Count == 0)
                {
                    OnRun?.Invoke(new OpeningCutService.Outcome
                    {
                        Error = Lang.T("Select at least one wall first.", "Seleccione pelo menos uma parede primeiro.")
                    });
                    return;
                }

                // Count existing matching openings and ask what to do with them before
                // the cut. Skipped for the Profile method and when no Options were supplied.
                if (!ProfileMethod && Options != null)
                {
                    // Only counted when the dialog could be shown. When nothing matches,
                    // Options.Existing keeps whatever value it already had.
                    int existing = OpeningCutService.CountExistingOpenings(doc, walls);
                    if (existing > 0)
                    {
                        ExistingOpeningDialog eod = new ExistingOpeningDialog(existing);
                        Msg.AttachOwner(eod);
                        // Modal, so the cut waits for the answer. Closing the dialog from its
                        // title bar leaves Result at Cancel.
                        eod.ShowDialog();
                        if (eod.Result == ExistingOpeningDialog.Choice.Cancel)
                        {
                            OnRun?.Invoke(new OpeningCutService.Outcome
                            {
                                Error = Lang.T("Operation cancelled.", "Operação cancelada.")
                            });
                            return;
                        }
                        // This writes onto the shared Options object, so the choice also carries
                        // over to later runs that find no existing openings.
                        Options.Existing = eod.Result == ExistingOpeningDialog.Choice.Overwrite
                            ? ExistingMode.Overwrite : ExistingMode.SkipExisting;
                    }
                }

                OpeningCutService.Outcome outcome;
                // Profile takes precedence over shape. Null Options falls through to Run with
                // null.
                if (ProfileMethod)
                    outcome = OpeningCutService.RunCut(doc, walls, Options);
                else if (Options != null && Options.Shape != OpeningShape.Box)
                    outcome = OpeningCutService.RunFamily(doc, walls, Options);
                else
                    outcome = OpeningCutService.Run(doc, walls, Options);
                OnRun?.Invoke(outcome);
            }
            catch (Exception ex)
            {
                OnRun?.Invoke(new OpeningCutService.Outcome
                {
                    Error = Lang.T("Error: ", "Erro: ") + ex.Message
                });
            }
        }

        /// <summary>Takes the walls already selected in the model; when there are none,
        /// lets the user pick walls with Revit's native selection tool. Routes the result
        /// back through OnSelected.</summary>
        private void PickWalls(UIDocument uidoc, Document doc)
        {
            // Walls already selected take priority over the prompt. A selection holding only
            // non-walls falls through to the prompt.
            List<ElementId> selected = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .OfType<Wall>()
                .Select(w => w.Id)
                .ToList();
            if (selected.Count > 0)
            {
                WallIds = selected;
                OnSelected?.Invoke(selected.Count, null);
                return;
            }

            // The finally below brings the window back even when the prompt is cancelled or
            // throws.
            OnRequestHide?.Invoke();
            bool cancelled = false;
            try
            {
                IList<Reference> refs = uidoc.Selection.PickObjects(
                    ObjectType.Element, new WallSelectionFilter2(),
                    Lang.T("Pick a wall.", "Escolha uma parede."));
                // WallIds is replaced only on a completed pick. On cancel or failure it keeps the
                // previous list.
                WallIds = refs?.Select(r => r.ElementId).ToList() ?? new List<ElementId>();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { cancelled = true; }
            catch { }
            finally { OnRequestShow?.Invoke(); }

            if (cancelled)
            {
                // After a cancel, the previous count is reported with no message.
                OnSelected?.Invoke(WallIds.Count, null);
                return;
            }

            // Reached after a failed pick; an empty previous list produces the walls-only message.
            if (WallIds.Count > 0)
                OnSelected?.Invoke(WallIds.Count, null);
            else
                OnSelected?.Invoke(0, Lang.T("Only walls can be picked for this command.",
                    "Apenas paredes podem ser escolhidas para este comando."));
        }

        public string GetName() => "QUANOVIO — Opening";

        /// <summary>Walls picked for the next run.</summary>
        public List<ElementId> WallIds = new List<ElementId>();

        /// <summary>Native-selection allow filter: accepts wall elements only and no
        /// sub-element references.</summary>
        private class WallSelectionFilter2 : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Wall;
            /// <summary>
            /// Whole elements only; no faces or edges can be picked.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }
    }
}
