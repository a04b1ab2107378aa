/*
 * Handles a Revit external event that either collects target walls or converts the openings hosted
 * in those walls through OpeningCutService.ConvertOpeningsToProfile. The window sets Action and
 * Options before raising the event, and Execute reads them on Revit's side. WallIds is the shared
 * state: the pick step writes it and the conversion step reads it, falling back to the live
 * selection when no stored id still resolves to a wall. The pick step reports through OnSelected
 * and the conversion step through OnRun. Any exception escaping either branch is turned into an
 * outcome carrying only Error and sent through OnRun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.Shared;
using QUANOVIO.AutoOpening;

namespace QUANOVIO.AutoProfile
{
    /// <summary>Options passed to the conversion step.</summary>
    public class ProfileOptions
    {
        /// <summary>
        /// Passed unchanged as the last argument of ConvertOpeningsToProfile.
        /// </summary>
        public bool DeleteOriginal = true;
    }

    /// <summary>One row of the per-wall result.</summary>
    public class ProfileResultRow
    {
        public string WallName { get; set; }
        public long   WallId { get; set; }
        public int    OpeningCount { get; set; }
        public string Status { get; set; }
        public bool   Ok { get; set; }
    }

    /// <summary>
    /// Sent through OnRun. When Error comes from the empty-wall check or from an exception, Rows
    /// stays empty and every count stays zero.
    /// </summary>
    public class ProfileRunOutcome
    {
        public List<ProfileResultRow> Rows = new List<ProfileResultRow>();
        public string Error;
        public int ConvertedWalls, ConvertedOpenings, SkippedWalls;
    }

    /// <summary>
    /// Runs on the Revit main thread. PickWalls takes the walls from the
    /// current selection or, when none are selected, asks for a pick. Any
    /// other action converts the openings hosted by the target walls into
    /// profiles.
    /// </summary>
    public class ProfileEventHandler : IExternalEventHandler
    {
        public ProfileOptions Options = new ProfileOptions();
        /// <summary>
        /// Holds the ids of the last pick. GetElement yields null for ids that no longer exist, and
        /// OfType&lt;Wall&gt; later drops those entries.
        /// </summary>
        public List<ElementId> WallIds = new List<ElementId>();
        public ProfileAction Action;
        public Action OnRequestHide;   // window steps aside during pick
        public Action OnRequestShow;   // pick done -> window comes back
        public Action<int, string> OnSelected;   // (count, warning)
        public Action<ProfileRunOutcome> OnRun;

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                if (uidoc == null) return;
                Document doc = uidoc.Document;

                if (Action == ProfileAction.PickWalls)
                {
                    // A preselection wins: non-wall elements are filtered out, and one or more
                    // walls skip the interactive pick entirely.
                    List<ElementId> pre = uidoc.Selection.GetElementIds()
                        .Select(id => doc.GetElement(id)).OfType<Wall>()
                        .Select(w => w.Id).ToList();
                    if (pre.Count > 0)
                    {
                        WallIds = pre;
                        OnSelected?.Invoke(WallIds.Count, null);
                        return;
                    }
                    // The window is hidden during PickObjects, and the finally block brings it
                    // back on every exit path, including cancel.
                    OnRequestHide?.Invoke();
                    bool canceled = false;
                    try
                    {
                        IList<Reference> refs = uidoc.Selection.PickObjects(
                            ObjectType.Element, new WallSelectionFilter2(),
                            Shared.Lang.T("変換する壁を選択 → Finish / Cancel で終了", "Pick walls to convert → Finish / Cancel"));
                        // A null result is treated as an empty pick rather than a failure.
                        WallIds = refs?.Select(r => r.ElementId).ToList()
                            ?? new List<ElementId>();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // On cancel WallIds keeps its previous content, so the reported count is
                        // that of the earlier list.
                        canceled = true;
                    }
                    catch { }
                    finally
                    {
                        OnRequestShow?.Invoke();
                    }
                    // A warning is sent only for a finished pick with zero walls, and a cancel
                    // never produces one. For example, Finish with nothing picked gives (0,
                    // "Select walls to convert").
                    OnSelected?.Invoke(WallIds.Count, canceled ? null
                        : (WallIds.Count == 0
                            ? QUANOVIO.Shared.Lang.T("変換対象の壁を選択してください",
                                "Select walls to convert") : null));
                    return;
                }

                // Stored ids are resolved first. If none resolve, for instance because the walls
                // were deleted or nothing was picked, the current selection is used instead.
                List<Wall> walls = WallIds
                    .Select(id => doc.GetElement(id)).OfType<Wall>().ToList();
                if (walls.Count == 0)
                    walls = uidoc.Selection.GetElementIds()
                        .Select(id => doc.GetElement(id)).OfType<Wall>().ToList();
                if (walls.Count == 0)
                {
                    OnRun?.Invoke(new ProfileRunOutcome
                    {
                        Error = Shared.Lang.T("変換する壁を選択してください",
                            "Select walls to convert")
                    });
                    return;
                }
                var batch = OpeningCutService.ConvertOpeningsToProfile(doc,
                    walls, Options.DeleteOriginal);
                var outcome = new ProfileRunOutcome
                {
                    Error = batch.Error,
                    ConvertedWalls = batch.ConvertedWalls,
                    ConvertedOpenings = batch.ConvertedOpenings,
                    SkippedWalls = batch.SkippedWalls
                };
                // Converter rows are copied field by field, with the wall type name shown as
                // WallName. If the converter returns no rows, Rows keeps its empty list.
                if (batch.Rows != null)
                    outcome.Rows = batch.Rows.Select(d => new ProfileResultRow
                    {
                        WallName = d.WallTypeName,
                        WallId = d.WallId,
                        OpeningCount = d.OpeningCount,
                        Status = d.Status,
                        Ok = d.Ok
                    }).ToList();
                OnRun?.Invoke(outcome);
            }
            catch (Exception ex)
            {
                OnRun?.Invoke(new ProfileRunOutcome
                {
                    Error = Shared.Lang.T("失敗: ", "Failed: ") + ex.Message
                });
            }
        }

        /// <summary>Selection filter: walls only.</summary>
        private class WallSelectionFilter2 : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Wall;
            /// <summary>
            /// References are refused, so only whole elements can be picked, never faces or edges.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        public string GetName() => "QUANOVIO.AutoProfile.Convert";
    }
}
