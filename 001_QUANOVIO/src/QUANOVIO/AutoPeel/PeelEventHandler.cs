/*
 * Does the AutoPeel work inside Revit's API context through an external event. The window sets
 * Action, Options and WallIds, then raises the event. Execute then picks walls, builds preview
 * plans, or peels the walls in one transaction, and reports back only through the callback
 * delegates. Options.ConflictDecisions grows across runs of the same handler instance, so
 * type-conflict answers carry over within a session.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CheckBoxSelection;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoPeel;

/// <summary>
/// Result of one run. Error is set only when no run happened or an exception escaped. Each
/// processed wall adds one row and raises either PeeledWalls or SkippedWalls, while CreatedWalls
/// sums the walls created by the peeled ones.
/// </summary>
public class PeelRunOutcome
{
    public string? Error { get; set; }
    public List<PeelResultRow> Rows { get; } = new();
    public int CreatedWalls { get; set; }
    public int PeeledWalls { get; set; }
    public int SkippedWalls { get; set; }
}

public class PeelEventHandler : IExternalEventHandler
{
    /// <summary>
    /// Read by Execute to choose between PickWalls, Preview and a full run, so it must be set
    /// before the event is raised.
    /// </summary>
    public PeelAction Action;
    public Action? OnRequestHide;
    public Action? OnRequestShow;
    public Action<int, string?>? OnSelected;
    public Action<List<PeelWallPlan>>? OnPreview;
    public Action<PeelRunOutcome>? OnRun;
    /// <summary>
    /// Returning null cancels the run without calling OnRun. Otherwise the returned decisions are
    /// stored under their type-name keys.
    /// </summary>
    public Func<List<TypeConflict>, Dictionary<string, TypeConflictAction>>? OnConflicts;

    public PeelOptions Options = new();
    /// <summary>
    /// Filled by PickWalls. If it is empty or none of its ids still resolve to walls, the current
    /// Revit selection is used instead.
    /// </summary>
    public List<ElementId> WallIds = new();

    // F6b: only ask about type conflicts the user has not already decided
    // this session, so "remember for the rest" actually works.
    private bool ShouldAskUser(TypeConflict c) =>
        !Options.ConflictDecisions.ContainsKey(c.TypeName);

    internal static long ElementIdValue(ElementId id) => ElementIdHelper.GetValue(id);

    public void Execute(UIApplication app)
    {
        try
        {
            var doc = app.ActiveUIDocument?.Document;
            var uidoc = app.ActiveUIDocument;
            if (doc == null || uidoc == null) return;

            if (Action == PeelAction.PickWalls)
            {
                PickWalls(uidoc, doc);
                return;
            }

            var walls = GetTargetWalls(uidoc, doc);
            // With no walls, a preview receives an empty list, while a run receives an outcome
            // carrying only the error text.
            if (walls.Count == 0)
            {
                var msg = Lang.T("선택된 벽이 없습니다.", "No walls selected.");
                if (Action == PeelAction.Preview)
                    OnPreview?.Invoke(new List<PeelWallPlan>());
                else
                    OnRun?.Invoke(new PeelRunOutcome { Error = msg });
                return;
            }

            WallPeelService.LogSessionStart(doc, walls.Count);
            // Plans stay index-aligned with walls, and Run pairs walls[i] with plans[i] on that
            // basis.
            var plans = walls.Select(w => WallPeelService.BuildPlan(doc, w, Options)).ToList();

            if (Action == PeelAction.Preview)
            {
                OnPreview?.Invoke(plans);
                return;
            }

            // F6b: gather new-type conflicts, but skip the ones the user has
            // already decided this session; re-show only if still unresolved.
            var conflicts = WallPeelService.FindTypeConflicts(doc, plans)
                .Where(ShouldAskUser).ToList();
            // When no OnConflicts callback is attached, unresolved conflicts are not asked about
            // and the run goes ahead with whatever decisions already exist.
            if (conflicts.Count > 0 && OnConflicts != null)
            {
                var decisions = OnConflicts(conflicts);
                if (decisions == null) return; // user cancelled
                // Later answers overwrite earlier ones for the same type name.
                foreach (var kv in decisions)
                    Options.ConflictDecisions[kv.Key] = kv.Value;
            }

            var outcome = Run(doc, walls, plans);
            OnRun?.Invoke(outcome);
        }
        catch (Exception ex)
        {
            // Exceptions from any action, including Preview, reach the window only as an OnRun
            // error.
            OnRun?.Invoke(new PeelRunOutcome { Error = Lang.T("실행 실패: ", "Run failed: ") + ex.Message });
        }
    }

    /// <summary>
    /// Peels all walls in a single transaction and catches errors per wall, so one failing wall is
    /// reported and skipped without stopping the rest. An exception from the commit escapes to
    /// Execute, which replaces the whole outcome with an error.
    /// </summary>
    private PeelRunOutcome Run(Document doc, List<Wall> walls, List<PeelWallPlan> plans)
    {
        var outcome = new PeelRunOutcome();
        // Maps each original wall id value to the ids it produced. It is fed to the trim pass
        // after the loop.
        var createdByWall = new Dictionary<long, List<ElementId>>();

        using var tx = new Transaction(doc, Lang.T("AutoPeel 벽 분해", "AutoPeel wall split"));
        tx.Start();
        var fho = tx.GetFailureHandlingOptions();
        fho.SetFailuresPreprocessor(new WarningDismisser());
        fho.SetForcedModalHandling(false);
        // Clearing after rollback discards the collected failure messages if the transaction is
        // rolled back.
        fho.SetClearAfterRollback(true);
        tx.SetFailureHandlingOptions(fho);

        for (int i = 0; i < walls.Count; i++)
        {
            var wall = walls[i];
            var plan = plans[i];
            long wid = ElementIdValue(wall.Id);
            var row = new PeelResultRow { WallName = plan.WallTypeName, WallId = wid };

            // Walls whose plan already says they cannot be peeled are counted as skipped without
            // calling the peel service.
            if (!plan.CanPeel)
            {
                row.Ok = false;
                row.Status = DescribeSkip(plan.Skip);
                outcome.SkippedWalls++;
                outcome.Rows.Add(row);
                continue;
            }

            try
            {
                // Types are resolved before Execute, using Options, which includes the conflict
                // decisions gathered in Execute.
                WallPeelService.ResolveTypes(doc, wall, plan, Options);
                var warnings = new List<string>();
                var created = WallPeelService.Execute(doc, wall, plan, Options, warnings);
                // An entry is recorded even when nothing was created. If ResolveTypes or Execute
                // throws, the wall gets no entry, so the trim pass never sees it.
                createdByWall[wid] = created.Select(c => c.Id).ToList();
                row.CreatedCount = created.Count;
                if (created.Count > 0)
                {
                    row.Ok = true;
                    row.Status = string.Format(Lang.T("분해 완료: {0}개의 벽 생성", "Peeled: {0} wall(s) created"), created.Count);
                    if (warnings.Count > 0) row.Status += " / " + string.Join(", ", warnings);
                    outcome.CreatedWalls += created.Count;
                    outcome.PeeledWalls++;
                }
                else
                {
                    // Zero created walls counts as a skip, not a failure of the run.
                    row.Ok = false;
                    row.Status = Lang.T("분해 대상 없음 (내부 레이어 없음)", "Nothing to peel (single-layer wall)");
                    if (warnings.Count > 0) row.Status += " / " + string.Join(", ", warnings);
                    outcome.SkippedWalls++;
                }
            }
            catch (Exception ex)
            {
                // The log keeps the exception type and raw message, while the row shows the
                // localized reason from KoreanReason.
                WallPeelService.LogInfo(string.Format(
                    "Wall {0} error: {1}: {2}", wid, ex.GetType().Name, ex.Message));
                row.Ok = false;
                row.Status = Lang.T("오류 (건너뜀): ", "Error (skipped): ") + KoreanReason(ex);
                outcome.SkippedWalls++;
            }

            outcome.Rows.Add(row);
        }

        // F6a: trim layers that were identical to the original wall's layers.
        WallPeelService.LogInfo($"Trim pass: enabled={Options.TrimSameMaterial}, entries={createdByWall.Count}");
        // The trim pass runs only when the option is on and at least one wall reached the peel
        // step.
        if (Options.TrimSameMaterial && createdByWall.Count > 0)
        {
            try { WallPeelService.TrimSameMaterialLayers(doc, createdByWall); }
            catch (Exception ex)
            {
                // A trim failure adds a row with no wall name or id and leaves the counts
                // unchanged; the transaction is still committed.
                outcome.Rows.Add(new PeelResultRow
                {
                    Ok = false,
                    Status = Lang.T("정리 패스 건너뜀: ", "Trim pass skipped: ") + KoreanReason(ex)
                });
            }
        }

        TxCheck.CommitOrThrow(tx);

        return outcome;
    }

    /// <summary>
    /// Turns an exception message into a short localized reason by substring tests applied in
    /// order, where the first match wins. English keywords are matched against a lower-cased copy,
    /// and anything unmatched is returned as the raw message. For example, "Value cannot be null;
    /// lines are parallel" yields the parallel-faces reason, because that test comes before the
    /// null test.
    /// </summary>
    public static string KoreanReason(Exception ex)
    {
        var msg = ex?.Message ?? string.Empty;
        var lower = msg.ToLowerInvariant();

        if (lower.Contains("timeout") || msg.Contains("tím"))
            return Lang.T("벽 기하 계산이 시간 초과됨 — 기본 분해로 재시도했으나 실패", "wall geometry timed out — fallback split also failed");
        if (lower.Contains("next to your"))
            return Lang.T("결과 벽 배치 실패 (기준선/레벨 설정 문제)", "result wall placement failed (base line / level issue)");
        if (lower.Contains("collapsed") || lower.Contains("uneditable"))
            return Lang.T("결과 벽 프로파일 생성 불가", "result wall profile rejected by Revit");
        if (lower.Contains("collinear") || lower.Contains("한 직선"))
            return Lang.T("벽 중심선이 한 직선이 아님", "wall centerline is not a straight line");
        if (lower.Contains("parallel") || lower.Contains("평행"))
            return Lang.T("벽면이 서로 평행하지 않음", "wall faces are not parallel");
        if (lower.Contains("null") || lower.Contains("찾을"))
            return Lang.T("벽 매개변수를 찾을 수 없음", "wall parameter not found");
        return msg;
    }

    /// <summary>
    /// Any reason not listed maps to an empty status string.
    /// </summary>
    public static string DescribeSkip(PeelSkipReason r) => r switch
    {
        PeelSkipReason.NoCompoundStructure  => Lang.T("겹합 구조 없음 (단일 벽)",        "No compound structure (plain wall)"),
        PeelSkipReason.SingleLayer          => Lang.T("레이어 1개 — 분해 대상 없음",     "Single layer — nothing to peel"),
        PeelSkipReason.NotStraightWall      => Lang.T("곡선 벽 — AutoPeel 미지원",       "Curved wall — not supported"),
        PeelSkipReason.ProfileEdited        => Lang.T("편집된 프로파일 (Profile edited)", "Edited profile (Profile edited)"),
        PeelSkipReason.HasHostedElements    => Lang.T("문·창 등이 올라간 벽 — 분해 중단", "Wall has hosted elements (door/window)"),
        PeelSkipReason.StackedWall          => Lang.T("스택벽 하위 — 상위에서 다룸",     "Stacked-wall member — updated by the parent"),
        PeelSkipReason.ZeroWidthLayer       => Lang.T("두께 0 레이어 (SWF 중간) — 경계 오류 위험 있음", "Zero-width layer (SWF middle) — boundary-error risk"),
        _ => ""
    };

    private List<Wall> GetTargetWalls(UIDocument uidoc, Document doc)
    {
        // Ids are resolved against the current document, and OfType drops ids that are deleted or
        // not walls.
        var walls = WallIds.Select(id => doc.GetElement(id)).OfType<Wall>().ToList();
        if (walls.Count == 0) walls = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<Wall>().ToList();
        return walls;
    }

    /// <summary>
    /// Walls already selected in Revit are taken without prompting. Otherwise the window is hidden
    /// for an interactive pick and shown again in the finally block whatever the outcome.
    /// </summary>
    private void PickWalls(UIDocument uidoc, Document doc)
    {
        var selected = uidoc.Selection.GetElementIds()
            .Select(id => doc.GetElement(id)).OfType<Wall>().Select(w => w.Id).ToList();
        if (selected.Count > 0)
        {
            WallIds = selected;
            OnSelected?.Invoke(selected.Count, null);
            return;
        }

        OnRequestHide?.Invoke();
        bool cancelled = false;
        try
        {
            var refs = uidoc.Selection.PickObjects(ObjectType.Element, new WallSelectionFilter2(), Lang.T("AutoPeel 적용할 벽을 선택하세요", "Pick walls for AutoPeel"));
            // A null pick result becomes an empty list.
            WallIds = refs?.Select(r => r.ElementId).ToList() ?? new();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { cancelled = true; }
        catch { }
        finally { OnRequestShow?.Invoke(); }

        if (cancelled)
        {
            // On cancel, the previous WallIds count is reported with no message, so an earlier
            // selection remains in use.
            OnSelected?.Invoke(WallIds.Count, null);
            return;
        }

        // A pick that completes with zero walls is reported with the "Selection cancelled" text.
        OnSelected?.Invoke(WallIds.Count, WallIds.Count == 0 ? Lang.T("선택 취소", "Selection cancelled") : null);
    }

    /// <summary>
    /// Lets only walls pass AllowElement and rejects every sub-element reference.
    /// </summary>
    private class WallSelectionFilter2 : ISelectionFilter
    {
        public bool AllowElement(Element e) => e is Wall;
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    public string GetName() => "AutoPeel";
}
