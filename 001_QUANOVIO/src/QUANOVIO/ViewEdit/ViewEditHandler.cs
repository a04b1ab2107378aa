/*
 * Runs viewport reads, saved-position application and automatic view placement as a Revit external
 * event handler, so all model access happens inside Execute. A caller sets Action and the inputs
 * for that action, then raises the event. Execute dispatches to one of three handlers. Results
 * come back through ReadResult, LastAppliedViewportIds and the OnSuccess/OnError callbacks. The
 * read path fills a SavedViewPosition from one viewport; the apply path writes the chosen parts of
 * TargetPosition to many viewports in a single transaction. The auto-match path groups sorted
 * views into rows of MatchCount and places each row on one sheet.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using QUANOVIO.Shared;

namespace QUANOVIO.ViewEdit;

/// <summary>
/// View / Viewport 読込・位置適用・自動マッチ を Revit API context で実行する ExternalEvent ハンドラー。
/// </summary>
public class ViewEditHandler : IExternalEventHandler
{
    // ── 共通入力 ────────────────────────────────────────────────
    public ViewEditAction Action { get; set; } = ViewEditAction.None;

    // ── B: 位置適用 / 条件③ ────────────────────────────────────
    public SavedViewPosition? TargetPosition { get; set; }

    /// <summary>③ 位置を反映するか。</summary>
    public bool ApplyPositionOption { get; set; } = true;

    /// <summary>③ スケールを反映するか。</summary>
    public bool ApplyScaleOption { get; set; } = true;

    /// <summary>③ 回転を反映するか。</summary>
    public bool ApplyRotationOption { get; set; } = true;

    /// <summary>③ 引き出し線設定を反映するか。</summary>
    public bool ApplyLabelOption { get; set; } = true;

    /// <summary>③ クロップを反映するか。</summary>
    public bool ApplyCropOption { get; set; } = false;

    // ── C: 自動マッチ ──────────────────────────────────────────
    /// <summary>自動マッチ対象シートの ElementId</summary>
    public List<ElementId>? MatchSheetIds { get; set; }

    /// <summary>自動マッチ対象 View の ElementId</summary>
    public List<ElementId>? MatchViewIds { get; set; }

    /// <summary>1 シートあたりに配置するビュー数。</summary>
    public int MatchCount { get; set; } = 1;

    /// <summary>指定時は、これらの Viewport id に TargetPosition を反映する。</summary>
    public List<long>? OverrideViewportIds { get; set; }

    // ── 結果 ──────────────────────────────────────────────────
    /// <summary>ReadViewport の結果。</summary>
    public SavedViewPosition? ReadResult { get; private set; }

    /// <summary>ApplyPosition で反映した Viewport の ElementId（LongToElementId で復元）</summary>
    public List<long> LastAppliedViewportIds { get; private set; } = new();

    /// <summary>
    /// Each callback receives the text chosen by Lang.T. A declined confirmation in the apply path
    /// and the None action return without calling either callback.
    /// </summary>
    public Action<string>? OnSuccess { get; set; }
    public Action<string>? OnError { get; set; }

    /// <summary>
    /// These convert between ElementId and long, so LastAppliedViewportIds and OverrideViewportIds
    /// can be held as plain numbers and turned back into ids when elements are fetched.
    /// </summary>
    private static long ElementIdToLong(ElementId id) => id.Value;

    private static ElementId LongToElementId(long value) => new ElementId(value);

    // ── Execute ────────────────────────────────────────────────
    public void Execute(UIApplication app)
    {
        App.UIApp = app;
        var uidoc = app.ActiveUIDocument;
        if (uidoc == null)
        {
            OnError?.Invoke(Lang.T("Revit アクティブドキュメントなし", "No active Revit document"));
            return;
        }
        var doc = uidoc.Document;

        // Action is copied before dispatch so that the finally block resets it only if no new
        // action was assigned while this one ran. A request set during execution is therefore not
        // discarded.
        var action = Action;
        try
        {
            switch (action)
            {
                case ViewEditAction.ReadViewport:
                    HandleReadViewport(uidoc, doc);
                    break;
                case ViewEditAction.ApplyPosition:
                    HandleApplyPosition(uidoc, doc);
                    break;
                case ViewEditAction.AutoMatch:
                    HandleAutoMatch(doc);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown by any handler, including a failed commit from
            // TxCheck.CommitOrThrow, end here as OnError text instead of leaving Execute. The
            // using-declared transaction is disposed as the exception leaves the handler.
            OnError?.Invoke(ex.Message);
        }
        finally
        {
            if (Action == action) Action = ViewEditAction.None;
        }
    }

    // ── A: Viewport / View 読込 ────────────────────────────────
    /// <summary>
    /// 選択中の Viewport（なければアクティブシート上の唯一の Viewport）から
    /// 箱中心・Scale・回転・ラベル設定・クロップを SavedViewPosition に封入。
    /// </summary>
    private void HandleReadViewport(UIDocument uidoc, Document doc)
    {
        // Cleared first so that any early return below leaves ReadResult null rather than still
        // holding the previous read.
        ReadResult = null;

        // 選択された Viewport、なければアクティブシートの唯一の Viewport
        var viewport = uidoc.Selection.GetElementIds()
            .Select(doc.GetElement)
            .OfType<Viewport>()
            .FirstOrDefault();

        // The sheet fallback runs only when nothing selected is a Viewport and the active view is
        // a sheet. A sheet with zero viewports falls through to the "select a Viewport" error
        // below.
        if (viewport == null && uidoc.ActiveView is ViewSheet sheet)
        {
            var vids = sheet.GetAllViewports();
            if (vids.Count == 1)
                viewport = doc.GetElement(vids.First()) as Viewport;
            else if (vids.Count > 1)
            {
                // With two or more viewports on the sheet there is no way to pick one, so the read
                // stops and the user must select a viewport.
                OnError?.Invoke(Lang.T(
                    $"Multiple Viewports on sheet — select {vids.Count} candidates",
                    $"Sheet has {vids.Count} viewports — please select one Viewport instead"));
                return;
            }
        }

        if (viewport == null)
        {
            OnError?.Invoke(Lang.T(
                "Viewport を選択してください",
                "No Viewport selected — click a Viewport then Read Position"));
            return;
        }

        // 座標・Scale 取得
        var boxCenter = viewport.GetBoxCenter();
        var view = doc.GetElement(viewport.ViewId) as View;
        // Scale defaults to 100 when the view is missing or reading its Scale throws.
        int scale = 100;
        try { if (view != null) scale = view.Scale; } catch { /* ignore */ }

        var pos = new SavedViewPosition
        {
            Name = Lang.T(
                (view?.Name ?? "") + "固定視点_",
                (view?.Name ?? "") + "_Saved"),
            CenterX = boxCenter.X,
            CenterY = boxCenter.Y,
            Scale = scale,
            Rotation = (int)viewport.Rotation,
        };

        // ラベル設定
        ReadLabelData(viewport, boxCenter, pos);

        // クロップ箱
        if (view != null) ReadCropData(view, pos);

        ReadResult = pos;
        OnSuccess?.Invoke(Lang.T(
            "Viewport『" + (view?.Name ?? "") + "』を読み込みました",
            "Read Viewport『" + (view?.Name ?? "") + "』"));
    }

    /// <summary>
    /// Any exception here leaves HasLabelData false, so the apply path later skips the label
    /// settings for this saved position.
    /// </summary>
    private static void ReadLabelData(Viewport viewport, XYZ boxCenter, SavedViewPosition pos)
    {
        try
        {
            var labelOffset = viewport.LabelOffset;
            pos.LabelOffsetX = labelOffset.X;
            pos.LabelOffsetY = labelOffset.Y;
            pos.LabelLineLength = viewport.LabelLineLength;
            pos.HasLabelData = true;
        }
        catch { }
    }

    private static void ReadCropData(View view, SavedViewPosition pos)
    {
        try
        {
            // Crop values are stored only for an active crop box. Otherwise HasCropData stays
            // false and the apply path never touches the crop. Only X and Y are kept; Z is taken
            // from the target view when applying.
            if (!view.CropBoxActive) return;

            var cropBox = view.CropBox;
            pos.CropMinX = cropBox.Min.X;
            pos.CropMinY = cropBox.Min.Y;
            pos.CropMaxX = cropBox.Max.X;
            pos.CropMaxY = cropBox.Max.Y;
            pos.HasCropData = true;
        }
        catch { }
    }

    // ── B: Viewport に位置・ラベルを適用 ────────────────────────
    /// <summary>
    /// OverrideViewportIds があれば指定 id に適用する。
    /// なければ 選択 > アクティブシート の順で対象を探す。
    /// </summary>
    private void HandleApplyPosition(UIDocument uidoc, Document doc)
    {
        // Apply needs a position to copy, normally the ReadResult of an earlier read that the
        // caller has passed back in.
        if (TargetPosition == null)
        {
            OnError?.Invoke(Lang.T("先に『座標読込』を実行してください", "No target position — run Read Position first"));
            return;
        }

        // クロップなしで位置のみ適用する時の確認
        if (!ApplyCropOption && ApplyPositionOption)
        {
            // The prompt appears only when position is applied without crop. Any answer other than
            // Yes returns before a transaction starts, so nothing changes and no callback fires.
            var confirm = Msg.Show(
                Lang.T("クロップなしで位置のみを適用します。\nよろしいですか？",
                      "Crop is off — only the viewport position will be applied.\nContinue?"),
                Lang.T("位置のみ適用確認", "Position-only Apply"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
                return;
        }

        List<Viewport> allViewports;

        // OverrideViewportIds が指定されていればそれを最優先
        if (OverrideViewportIds is { Count: > 0 })
        {
            // Ids that no longer resolve to a Viewport are dropped. If none resolve, the result is
            // the "no Viewport" error, not a fallback to the selection.
            allViewports = OverrideViewportIds
                .Select(id => doc.GetElement(LongToElementId(id)) as Viewport)
                .Where(v => v != null)
                .ToList()!;
        }
        else
        {
            // 選択中の Viewport を優先、シート単位にも対応
            var selectedElements = uidoc.Selection.GetElementIds()
                .Select(doc.GetElement)
                .ToList();

            // Target lookup order: selected viewports, else every viewport on selected sheets,
            // else every viewport on the active sheet. The first step that finds any viewport
            // wins.
            allViewports = selectedElements.OfType<Viewport>().ToList();
            if (allViewports.Count == 0)
                allViewports = selectedElements
                    .OfType<ViewSheet>()
                    .SelectMany(s => s.GetAllViewports()
                        .Select(doc.GetElement)
                        .OfType<Viewport>())
                    .ToList();

            if (allViewports.Count == 0 && uidoc.ActiveView is ViewSheet activeSheet)
                allViewports = activeSheet.GetAllViewports()
                    .Select(doc.GetElement)
                    .OfType<Viewport>()
                    .ToList();
        }

        if (allViewports.Count == 0)
        {
            OnError?.Invoke(Lang.T(
                "ビューポートが見つかりません",
                "No Viewport found — select an Viewport or open a sheet"));
            return;
        }

        // 適用対象の id を記録
        LastAppliedViewportIds = allViewports.Select(v => ElementIdToLong(v.Id)).ToList();

        // One transaction covers all viewports. A failure on one viewport is counted and the loop
        // moves on; changes already made to the other viewports are still committed.
        using var t = new Transaction(doc, "Apply Saved Position");
        t.Start();

        int successCount = 0;
        int errorCount = 0;

        foreach (var viewport in allViewports)
        {
            // Despite its name, this flag is also set when scale or rotation fails. The viewport
            // then counts as an error, though any other changes made to it stay in the
            // transaction.
            bool viewportCropError = false;
            try
            {
                // クロップ適用
                var view = doc.GetElement(viewport.ViewId) as View;
                if (ApplyCropOption && TargetPosition.HasCropData && view != null)
                {
                    try
                    {
                        ApplyCropData(view, TargetPosition);
                    }
                    catch
                    {
                        viewportCropError = true;
                    }
                }

                // 位置適用
                if (ApplyPositionOption)
                {
                    // Only X and Y come from the saved position; Z is always set to 0.
                    viewport.SetBoxCenter(new XYZ(
                        TargetPosition.CenterX,
                        TargetPosition.CenterY,
                        0));
                }

                // Scale 適用
                if (ApplyScaleOption && view != null)
                {
                    try { view.Scale = TargetPosition.Scale; }
                    catch { viewportCropError = true; }
                }

                // 回転適用
                if (ApplyRotationOption)
                {
                    // Rotation was stored as the int value of ViewportRotation in
                    // HandleReadViewport, so it is cast back to the enum here.
                    try { viewport.Rotation = (ViewportRotation)TargetPosition.Rotation; }
                    catch { viewportCropError = true; }
                }

                // ラベル設定適用
                if (ApplyLabelOption && TargetPosition.HasLabelData)
                    ApplyLabelData(viewport, TargetPosition);

                // Label failures are swallowed inside ApplyLabelData, so they never make a
                // viewport count as failed.
                if (viewportCropError) errorCount++;
                else successCount++;
            }
            catch
            {
                errorCount++;
            }
        }

        // Commits all changes together. If the commit fails, the exception goes to Execute and
        // becomes OnError instead of the success summary.
        TxCheck.CommitOrThrow(t);

        OnSuccess?.Invoke(errorCount > 0
            ? Lang.T(
                $"位置適用 → 成功: {successCount} 失敗: {errorCount}",
                $"Position applied — {successCount} viewports OK, {errorCount} failed")
            : Lang.T(
                $"{successCount} 個のビューポートに位置を反映しました",
                $"{successCount} Viewport position applied"));
    }

    /// <summary>
    /// Exceptions are ignored here, so offset and line length may be only partly applied without
    /// any report.
    /// </summary>
    private static void ApplyLabelData(Viewport viewport, SavedViewPosition pos)
    {
        try
        {
            viewport.LabelOffset = new XYZ(pos.LabelOffsetX, pos.LabelOffsetY, 0);
            viewport.LabelLineLength = pos.LabelLineLength;
        }
        catch { }
    }

    private static void ApplyCropData(View view, SavedViewPosition pos)
    {
        // The crop box is switched on before it is replaced, so the saved extents take effect even
        // on a view whose crop was off. The Z range of the current box is kept and only X and Y
        // are replaced.
        view.CropBoxActive = true;
        var cropBox = view.CropBox;
        var newCropBox = new BoundingBoxXYZ
        {
            Min = new XYZ(pos.CropMinX, pos.CropMinY, cropBox.Min.Z),
            Max = new XYZ(pos.CropMaxX, pos.CropMaxY, cropBox.Max.Z),
        };
        view.CropBox = newCropBox;
    }

    // ── C: 自動マッチ ──────────────────────────────────────────
    /// <summary>
    /// 指定ビューを標高・名前順に MatchCount 件ずつまとめ、シート番号順の指定シートへ配置する。
    /// </summary>
    private void HandleAutoMatch(Document doc)
    {
        // Both the sheet list and the view list must be non-empty. Ids that do not resolve to a
        // sheet or view are filtered out below, not reported.
        if (MatchSheetIds == null || MatchSheetIds.Count == 0)
        {
            OnError?.Invoke(Lang.T(
                "対象シートが選択されていません",
                "No target sheets selected"));
            return;
        }
        if (MatchViewIds == null || MatchViewIds.Count == 0)
        {
            OnError?.Invoke(Lang.T(
                "対象ビューが選択されていません",
                "No target views selected"));
            return;
        }

        // Sheet 並び（シート番号順）
        var sheets = MatchSheetIds
            .Select(id => doc.GetElement(id) as ViewSheet)
            .Where(s => s != null)
            .OrderBy(s => s!.SheetNumber, StringComparer.OrdinalIgnoreCase)
            .Select(s => s!)
            .ToList();

        // ビュー並び（標高順・名前順）を MatchCount 件ずつの行に分割
        var viewRows = MatchViewIds
            .Select(id => doc.GetElement(id) as View)
            .Where(v => v != null)
            .OrderBy(v => v!.GenLevel?.Elevation ?? double.MaxValue)
            .ThenBy(v => v!.Name, StringComparer.OrdinalIgnoreCase)
            .ToList()
            .Select((v, i) => (view: v!, slot: i))
            .GroupBy(x => x.slot / MatchCount)
            .Select(g => g.Select(x => x.view).ToList())
            .ToList();

        // 対象シートの集合
        var hasNumberSheets = new HashSet<ElementId>(MatchSheetIds);

        // 対象シート以外に配置済みのビューの集合
        var existingViewIds = new HashSet<ElementId>(
            new FilteredElementCollector(doc)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .Where(vp => !hasNumberSheets.Contains(vp.SheetId))
                .Select(vp => vp.ViewId));

        // At this point views are ordered by level elevation (views without a level last) and then
        // by name, numbered, and grouped by index / MatchCount. For example, seven views with
        // MatchCount 3 give rows of 3, 3 and 1. A MatchCount of 0 throws DivideByZeroException,
        // which is reported through OnError. existingViewIds holds views already placed on sheets
        // outside the target list.
        int placed = 0;
        int skipped = 0;
        int errors = 0;
        var skippedReasons = new List<string>();

        using var t = new Transaction(doc, "Auto Match Views");
        t.Start();

        // シート × 行単位で配置
        int rowCount = Math.Min(sheets.Count, viewRows.Count);

        // Row i goes to the i-th sheet in sheet-number order. Items beyond the shorter list are
        // ignored, so 2 sheets and 3 rows place only the first two rows.
        for (int row = 0; row < rowCount; row++)
        {
            var sheet = sheets[row];
            var rowViews = viewRows[row];

            // Computed once per sheet; every view in the row is spread around this point.
            var baseCenter = GetInitialSheetBoxCenter(doc, sheet);

            // シートのビューポート配置済みビューを収集
            var sheetExistingViewIds = new HashSet<ElementId>(
                sheet.GetAllViewports()
                    .Select(doc.GetElement)
                    .OfType<Viewport>()
                    .Select(vp => vp.ViewId)
                    .Where(id => id != null));

            // sheetExistingViewIds is built before any placement on this sheet and is not updated
            // as views are added to it.
            for (int slot = 0; slot < rowViews.Count; slot++)
            {
                var targetView = rowViews[slot];

                // 配置前バリデーション
                if (sheetExistingViewIds.Contains(targetView.Id))
                {
                    // A view already on this sheet counts as skipped and gives no reason text.
                    skipped++;
                    continue;
                }
                if (existingViewIds.Contains(targetView.Id))
                {
                    // A view on a non-target sheet counts as an error and adds a reason. Views on
                    // other target sheets are not caught here; if Viewport.Create rejects them,
                    // they land in the catch below.
                    errors++;
                    skippedReasons.Add(Lang.T($"{targetView.Name}: 他シートに配置済み", $"{targetView.Name}: placed on other sheet"));
                    continue;
                }

                try
                {
                    // The point is computed from the row size, so views in one row are spaced
                    // symmetrically about the sheet center.
                    var placementPoint = GetRowPlacementPoint(baseCenter, slot, rowViews.Count);

                    Viewport.Create(doc, sheet.Id, targetView.Id, placementPoint);
                    placed++;
                }
                catch (Exception ex)
                {
                    errors++;
                    skippedReasons.Add($"{targetView.Name}: {ex.Message}");
                }
            }
        }

        // Views placed without error are committed together, while the skip and error counts only
        // change the message.
        TxCheck.CommitOrThrow(t);

        // 結果メッセージ
        var msg = new System.Text.StringBuilder(Lang.T(
            $"配置 {placed} 件",
            $"{placed} viewports placed"));

        if (skipped > 0)
            msg.Append(Lang.T($"\nスキップ内訳: {skipped} 件", $"\nSkip breakdown: {skipped} entries"));
        if (errors > 0)
            msg.Append(Lang.T($"\nエラー内訳: {errors} 件", $"\nError breakdown: {errors} entries"));

        // Per-view reasons are appended after the counts, formatted by ReasonGroup.Text.
        if (skippedReasons.Count > 0)
            msg.Append("\n" + ReasonGroup.Text(skippedReasons, Lang.LT, 20));

        OnSuccess?.Invoke(msg.ToString());
    }

    /// <summary>
    /// Uses the bounding box of the first title block instance found on the sheet. When there is no
    /// title block or no box, the fixed fallback point is returned.
    /// </summary>
    private static XYZ GetInitialSheetBoxCenter(Document doc, ViewSheet sheet)
    {
        // 図面枠（タイトルブロック）の BoundingBox 中心を返す
        var titleBlock = new FilteredElementCollector(doc, sheet.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .OfType<FamilyInstance>()
            .FirstOrDefault();

        if (titleBlock != null)
        {
            var bb = titleBlock.get_BoundingBox(sheet);
            if (bb != null)
            {
                return new XYZ(
                    (bb.Min.X + bb.Max.X) / 2,
                    (bb.Min.Y + bb.Max.Y) / 2,
                    0);
            }
        }

        // フォールバック
        return new XYZ(1.38, 0.98, 0);
    }

    private static XYZ GetRowPlacementPoint(XYZ baseCenter, int slot, int count)
    {
        if (count == 1) return baseCenter;
        // Slots are centered on baseCenter at a step of 2.13 along X. For a count of 3 the offsets
        // are -2.13, 0 and 2.13; for a count of 2 they are -1.065 and 1.065. Y is unchanged and Z
        // is 0.
        double offset = (slot - (count - 1) / 2.0) * 2.13;
        return new XYZ(baseCenter.X + offset, baseCenter.Y, 0);
    }

    /// <summary>
    /// Required by IExternalEventHandler; returns a fixed name.
    /// </summary>
    public string GetName() => "PPAPP ViewportEditor";
}
