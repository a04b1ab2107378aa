/*
 * Runs a two-step Revit workflow for copying shared parameters on Revit's main thread. In Collect
 * mode it reads the active document and returns three things through OnCollected: its bound shared
 * parameters, its categories and its link targets. In Apply mode it opens each selected target
 * file, applies the Plans, saves the file back and closes it, reporting progress through
 * OnProgress and OnFileDone. Callers set Mode and the Apply inputs before raising the event. The
 * private fields openSkipped and progressWindow carry per-file state from HandleApply into
 * ApplyOne.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Failures;
using CheckBoxSelection;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.CopyParameter.Services;
using QUANOVIO.IssueRecord.Utils;
using Strings = Resources.Strings;

namespace QUANOVIO.CopyParameter.Handlers
{
    /// <summary>
    /// Revit 은 파일 열기·닫기, 문서 수정을 모두 메인 스레드(ExternalEvent)에서 해야 한다.
    /// 진행 UI 를 작업 도중 갱신해야(예: 타겟 모델 열림/닫힘을 실시간 표시) 하므로
    /// OnProgress / OnFileDone 콜백으로 단계별 상태를 흘려보낸다.
    /// </summary>
    public class CopyParamHandler : IExternalEventHandler
    {
        /// <summary>
        /// Picks which branch Execute runs, so it must be set before the external event is raised.
        /// </summary>
        public CopyParamMode Mode { get; set; }

        // ----- Collect -----
        public Action<List<SharedParamItem>, List<CategoryPick>, List<TargetFileItem>, string> OnCollected { get; set; }
        /// <summary>
        /// Filled by HandleCollect from the active document, so it is only meaningful after a
        /// Collect run.
        /// </summary>
        public string DocKey { get; private set; }
        /// <summary>
        /// Stays null when reading the application's shared parameter file name throws.
        /// </summary>
        public string SharedParamFilePath { get; private set; }

        // ----- Apply -----
        public List<ParamPlan> Plans { get; set; }
        /// <summary>
        /// Only items with Selected set are processed. Their Status is overwritten with each file's
        /// result.
        /// </summary>
        public List<TargetFileItem> Targets { get; set; }
        public ExistingParamMode ExistingMode { get; set; }
        /// <summary>
        /// Passed to CentralLocal.Open for every target, so it applies to the whole run.
        /// </summary>
        public bool SyncCentral { get; set; } = true;

        /// <summary>복사 중 호스트 모델을 어떻게 다룰지</summary>
        public Shared.HostCloseMode CloseHost { get; set; }

        // ----- 콜백 -----
        /// <summary>진행 중 현재 작업 메시지 (메인 스레드에서 호출됨)</summary>
        public Action<string> OnProgress { get; set; }
        /// <summary>완료 요약</summary>
        public Action<string> OnDone { get; set; }
        /// <summary>타겟 1건이 처리되어 상태가 바뀔 때 (항목, 새 상태). 실시간 표 갱신용</summary>
        public Action<TargetFileItem, string> OnFileDone { get; set; }

        /// <summary>마지막 타겟이 열리지 않고 조용히 건너뛰어졌는지</summary>
        private bool openSkipped;
        /// <summary>복사 중에 떠 있는 진행 창</summary>
        private ProgressWindow progressWindow;

        /// <summary>
        /// Any exception escaping either branch still reaches the caller's callback, so the UI is
        /// never left waiting without an answer.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                if (Mode == CopyParamMode.Collect)
                    HandleCollect(app);
                else
                    HandleApply(app);
            }
            catch (Exception ex)
            {
                // On a Collect failure all three lists are null and only the error text is set.
                // This is the same shape HandleCollect uses when there is no active document.
                if (Mode == CopyParamMode.Collect)
                    OnCollected?.Invoke(null, null, null, ex.Message);
                else
                    OnDone?.Invoke(Shared.Lang.T(
                        Strings.또_다른_작업_처리_중_오류_한_영__(), Strings.또_다른_작업_처리_중_오류_한_영_En()) + ex.Message);
            }
        }

        private void HandleCollect(UIApplication app)
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null)
            {
                // Reports the missing document through the normal callback instead of throwing.
                OnCollected?.Invoke(null, null, null, Shared.Lang.T(Strings.열린_문서가_없습니다__중단(), Strings.열린_문서가_없습니다__중단_En()));
                return;
            }

            DocKey = Shared.DocKey.For(doc);
            // The getter is wrapped because a failure here should not stop the collection.
            try { SharedParamFilePath = app.Application.SharedParametersFilename; }
            catch { SharedParamFilePath = null; }

            var shared = CopyParamService.CollectBoundShared(doc);
            var categories = CopyParamService.CollectCategories(doc);
            var targets = CollectLinkTargets(doc);

            // A null fourth argument tells the receiver that collection succeeded.
            OnCollected?.Invoke(shared, categories, targets, null);
        }

        /// <summary>
        /// 현재 문서의 Revit 링크 목록을 타겟으로 만든다.
        /// 경로를 얻을 수 없는 링크는 목록에서 뺀다.
        /// </summary>
        private static List<TargetFileItem> CollectLinkTargets(Document doc)
        {
            var list = new List<TargetFileItem>();
            // Link types are de-duplicated by their numeric id value. A type whose id cannot be
            // read is skipped.
            var seen = new HashSet<long>();

            // The whole loop shares one catch. A failure part-way keeps the items added so far,
            // and they are still sorted and returned.
            try
            {
                foreach (var ltype in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
                {
                    long lid;
                    try { lid = ElementIdHelper.GetValue(ltype.Id); } catch { continue; }
                    if (!seen.Add(lid)) continue;

                    var path = ResolveLinkPath(ltype);
                    // Links with no resolvable path cannot be opened later, so they never appear
                    // as targets.
                    if (string.IsNullOrWhiteSpace(path)) continue; // 열 수 없는(경로 없는) 링크는 목록에서 제외

                    bool wasLoaded = IsLinkLoaded(ltype);

                    // Targets start unselected. Status is a warning when the file is missing on
                    // disk, empty when the link is loaded, and "not connected" otherwise.
                    list.Add(new TargetFileItem
                    {
                        Selected = false,
                        Name = Path.GetFileName(path),
                        FullPath = path,
                        SubText = path,
                        IsLink = true,
                        LinkTypeId = lid,
                        WasLoaded = wasLoaded,
                        Status = !File.Exists(path) ? Shared.Lang.T(Strings.파일_없음__실행_시_실패_가능(), Strings.파일_없음__실행_시_실패_가능_En())
                            : (wasLoaded ? Strings.빈_문자열() : Shared.Lang.T(Strings.연결_안_됨(), Strings.연결_안_됨_En()))
                    });
                }
            }
            catch { /* 수집 실패는 조용히 넘김 — UI 에서는 목록이 비어 보인다 */ }

            // Sorting by file name under the current culture gives the UI a stable order whatever
            // order the collector returned.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return list;
        }

        /// <summary>링크의 외부 파일 참조 상태가 Loaded 인지</summary>
        private static bool IsLinkLoaded(RevitLinkType lt)
        {
            // Any failure counts as not loaded, so such a link is treated like an unloaded one in
            // HandleApply.
            try
            {
                var er = lt.GetExternalFileReference();
                return er != null && er.GetLinkedFileStatus() == LinkedFileStatus.Loaded;
            }
            catch { return false; }
        }

        /// <summary>링크 타입을 가리키는 절대 경로. 없으면 null</summary>
        private static string ResolveLinkPath(RevitLinkType lt)
        {
            // Returns null in four cases: no external reference, no absolute path, a blank visible
            // path, or any exception. CollectLinkTargets relies on this single null signal.
            try
            {
                var er = lt.GetExternalFileReference();
                if (er == null) return null;
                var mp = er.GetAbsolutePath();
                if (mp == null) return null;
                var vp = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
                return string.IsNullOrWhiteSpace(vp) ? null : vp;
            }
            catch { return null; }
        }

        private void HandleApply(UIApplication app)
        {
            var host = app.ActiveUIDocument?.Document;
            // Stops before touching any file when there is no host or no plan. An empty Targets
            // list gets past this check but then fails the selection check below.
            if (host == null || Plans == null || Plans.Count == 0 || Targets == null)
            {
                OnDone?.Invoke(Shared.Lang.T(Strings.복사할_작업_정보가_없습니다(), Strings.복사할_작업_정보가_없습니다_En()));
                return;
            }

            var selected = Targets.Where(t => t != null && t.Selected).ToList();
            if (selected.Count == 0)
            {
                OnDone?.Invoke(Shared.Lang.T(Strings.선택한_타겟_파일이_없습니다(), Strings.선택한_타겟_파일이_없습니다_En()));
                return;
            }

            // Runs once against the host before any target is opened, so every target receives the
            // same captured group data.
            CopyParamService.CaptureGroups(host, Plans);

            string hostPath = null;
            // hostPath may stay null, and SamePath then never matches the host.
            try { hostPath = host.PathName; } catch { }

            int done = 0, failed = 0, added = 0, updated = 0;
            var reasons = new List<string>();   // 실패 원인 (파일명 + 사유) — 결과 화면에 표시

            // 로드된 링크 중 이미 적용된 것은 열지 않고 건너뛴다.
            foreach (var f in selected.Where(t => t.IsLink && t.WasLoaded).ToList())
            {
                // Pre-pass: a loaded link's document is already in memory, so it can be checked
                // without opening the file. The loop walks a copy of the list, which makes
                // removing from selected inside it safe.
                Document linkedDoc = null;
                try
                {
                    // The link instance is found through its type id, because the target records
                    // the link type and not the instance.
                    var want = ToId(f.LinkTypeId);
                    var li = new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance))
                        .Cast<RevitLinkInstance>().FirstOrDefault(l => l.GetTypeId() == want);
                    linkedDoc = li?.GetLinkDocument();
                }
                catch { }
                if (linkedDoc == null) continue;
                if (CopyParamService.AlreadyApplied(linkedDoc, Plans, ExistingMode))
                {
                    // A skipped link counts as done. It is removed so it is neither opened nor
                    // unloaded later.
                    selected.Remove(f); done++;
                    var skipMsg = Shared.Lang.T(Strings.이미_적용됨__건너뜀(), Strings.이미_적용됨__건너뜀_En());
                    f.Status = skipMsg;
                    OnFileDone?.Invoke(f, skipMsg);
                    OnProgress?.Invoke(Strings.완료__() + f.Name + Strings.___() + skipMsg);
                }
            }

            // If every target was already applied, the run ends here with only the done count.
            if (selected.Count == 0)
            {
                OnDone?.Invoke(Shared.Lang.T(
                    $"{Strings.완료_접두()}{done}{Strings.처리할_파일이_없습니다__건너뜀()}",
                    $"{Strings.처리할_파일이_없습니다__건너뜀_En()}{done}{Strings.처리할_파일이_없습니다__건너뜀_En_끝()}"));
                return;
            }

            string undoNote = null;       // 취소 시 되돌린 백업 안내
            // Starts an optional split run over targets that have a path. selectedPaths comes back
            // non-null when only some of them should run now.
            var split = QUANOVIO.Shared.SplitRun.Begin(
                Strings.공유매개변수_복사(), Shared.Lang.T(Strings.타겟(), Strings.타겟_En()), Strings.타겟_항목(),
                QUANOVIO.Shared.DocKey.For(host), host.Title,
                selected.Where(t => !string.IsNullOrWhiteSpace(t.FullPath))
                        .Select(t => new KeyValuePair<string, string>(t.FullPath, t.Name)).ToList(),
                out var selectedPaths, out bool cancelled);
            if (cancelled) { OnDone?.Invoke(Shared.Lang.T(Strings.호스트별로_나눠_진행_시작_전_중단(), Strings.호스트별로_나눠_진행_시작_전_중단_En())); return; }
            // allSelected keeps the full list so later batches can be rebuilt from the split's
            // remaining set.
            var allSelected = selected;
            // Narrowing to the chosen paths also drops any target whose FullPath is null.
            if (selectedPaths != null) selected = allSelected.Where(t => t.FullPath != null && selectedPaths.Contains(t.FullPath)).ToList();

            string splitNote = null;      // 나머지 타겟을 나중으로 미룬 안내
            using (var fileScope = new CopyParamService.SharedFileScope(app.Application, host, Plans))
            {
                // Without a definition file nothing can be applied. Returning here still disposes
                // the scope.
                if (fileScope.File == null)
                {
                    OnDone?.Invoke(Shared.Lang.T(Strings.공유매개변수_파일_준비_실패(), Strings.공유매개변수_파일_준비_실패_En()) + fileScope.Error);
                    return;
                }

                using (QUANOVIO.Shared.OpenQuiet.Scope())
                using (var progress = ProgressWindow.Create(Strings.진행_창_제목(), true, null, true))
                {
                    // Stored in the field so ApplyOne can record an undo backup. The field is
                    // cleared again in the finally block.
                    progressWindow = progress;
                    var unloadedLinks = new List<RevitLinkType>();
                    QUANOVIO.Shared.HostSwap hostSwap = null;
                    // Links are unloaded or the host is swapped only when loaded links would
                    // otherwise keep the target files in use.
                    bool linksStayLoaded = QUANOVIO.Shared.HostSwap.LinksStayLoaded;

                    if (!linksStayLoaded && CloseHost != Shared.HostCloseMode.None
                        && selected.Any(t => t.IsLink && t.WasLoaded))
                    {
                        progress.ReportProgress(Shared.Lang.T(Strings.링크_언로드_중(), Strings.링크_언로드_중_En()), -1, -1, null);
                        hostSwap = QUANOVIO.Shared.HostSwap.Begin(app, host, CloseHost, out string swapError);
                        // A failed swap is recorded as a reason rather than stopping the run.
                        // Because hostSwap stays null, unloadLinks then falls back to unloading.
                        if (hostSwap == null && swapError != null)
                            reasons.Add(Shared.Lang.T(Strings.호스트_전환_실패(), Strings.호스트_전환_실패_En()) + swapError);
                    }

                    // 호스트를 바꾸지 못했으면 로드된 타겟 링크를 내려 두었다가 끝에서 다시 불러온다.
                    Action unloadLinks = () =>
                    {
                        // This does nothing while a host swap is active or when links stay loaded.
                        if (hostSwap != null || linksStayLoaded) return;
                        SelectionHelper.ClearSelection(app);
                        foreach (var t in selected.Where(x => x.IsLink && x.WasLoaded))
                        {
                            var lt = host.GetElement(ToId(t.LinkTypeId)) as RevitLinkType;
                            // Already-unloaded types are skipped, so calling this once per batch
                            // never lists a type twice. A failed Unload leaves that link loaded
                            // and unrecorded.
                            if (lt == null || unloadedLinks.Any(u => u.Id == lt.Id)) continue;
                            try
                            {
                                lt.Unload(null);
                                unloadedLinks.Add(lt);
                            }
                            catch { }
                        }
                    };
                    // Runs before the first target is opened.
                    unloadLinks();

                    try
                    {
                        int position = 0;
                        var next = QUANOVIO.Shared.SplitNext.Continue;
                        while (true)
                        {
                            // The batch is a copy because skipped files are appended to it while
                            // it is being iterated.
                            var batch = selected.ToList();
                            var retried = new HashSet<TargetFileItem>();
                            for (int bi = 0; bi < batch.Count; bi++)
                            {
                                var f = batch[bi];
                                // Returns false when the user cancels, which ends this batch.
                                if (!progress.WaitWhilePaused()) break;
                                // position counts files shown so far. The bar reports position-1
                                // completed out of selected.Count.
                                position++;
                                progress.ReportProgress(
                                    Shared.Lang.T(f.Name + Strings.처리_중___(), f.Name + Strings.처리_중___En()),
                                    position - 1, selected.Count,
                                    Shared.Lang.T($"{Strings.진행_번호()}{position}{Strings.슬래시()}{selected.Count}",
                                        $"{Strings.진행_번호_En()}{position}{Strings.슬래시()}{selected.Count}"));
                                OnProgress?.Invoke(Shared.Lang.T(
                                    $"{Strings.진행_접두()}{f.Name}{Strings.진행_중간()}{position}{Strings.슬래시()}{selected.Count}{Strings.닫는_괄호()}",
                                    $"{Strings.진행_접두_En()}{f.Name}{Strings.진행_중간_En()}{position}{Strings.슬래시()}{selected.Count}{Strings.닫는_괄호()}"));

                                // Reset before each call because only ApplyOne's catch block sets
                                // it.
                                openSkipped = false;
                                var ok = ApplyOne(app, fileScope.File, f, hostPath, ref added, ref updated, reasons, out var status);
                                // The first quiet skip of a file re-queues it at the end of this
                                // batch. For example, with three files where the second is
                                // skipped, the display reads 1/3, then 2/3 for the third file,
                                // then 3/3 for the retry.
                                if (!ok && openSkipped && retried.Add(f))
                                {
                                    // 조용히 건너뛴 파일은 이번 배치 끝에서 한 번 더 시도한다.
                                    batch.Add(f);
                                    // Undoing the increment keeps the retry within the
                                    // selected.Count total.
                                    position--;
                                    f.Status = Shared.Lang.T(Strings.다음_배치에서_처리(), Strings.다음_배치에서_처리_En());
                                    OnFileDone?.Invoke(f, f.Status);
                                    continue;
                                }
                                // A second quiet skip becomes a failure. ApplyOne does not record
                                // a reason for skips, so one is added here.
                                if (!ok && openSkipped)
                                    reasons.Add(f.Name + Strings.이름_구분() + status);
                                // Only successes are marked done in the split run, so failed files
                                // remain in its remaining set.
                                if (ok) { done++; split?.MarkDone(f.FullPath); }
                                else failed++;
                                if (!ok)
                                {
                                    // Adds a reason only when none for this file already begins
                                    // with the name prefix. The detailed text then stays in
                                    // reasons, while the visible status becomes a generic failure.
                                    if (!reasons.Any(rr => rr.StartsWith(f.Name + Strings.이름_구분_접두(), StringComparison.Ordinal)))
                                        reasons.Add(f.Name + Strings.이름_구분() + status);
                                    status = Shared.Lang.T(Strings.실패(), Strings.실패_En());
                                }

                                f.Status = status;          // 모델 항목에도 결과를 남겨 둬, 닫은 뒤 다시 열어도 보인다
                                OnFileDone?.Invoke(f, status);
                                OnProgress?.Invoke((ok ? Strings.완료__() : Strings.실패__()) + f.Name + Strings.___() + status);
                            }

                            // Without a split run there is a single batch.
                            if (split == null) break;
                            // AfterBatch decides whether to continue, stop or defer, and it is
                            // told whether the user cancelled.
                            next = QUANOVIO.Shared.SplitRun.AfterBatch(split, progress.IsCancelled);
                            if (next != QUANOVIO.Shared.SplitNext.Continue) break;
                            var rest = QUANOVIO.Shared.SplitRun.RemainingSet(split);
                            // The next batch is rebuilt from allSelected using the remaining
                            // paths. Positions restart and unloadLinks runs again for any loaded
                            // links in the new batch.
                            selected = allSelected.Where(t => t.FullPath != null && rest.Contains(t.FullPath)).ToList();
                            position = 0;
                            unloadLinks();
                        }

                        // next is still Continue when there was no split, so a deferral note is
                        // only written after a split deferred its remaining targets.
                        if (next == QUANOVIO.Shared.SplitNext.Later)
                            splitNote = Shared.Lang.T(
                                $"{Strings.남은_타겟_접두()}{split.Remaining}{Strings.남은_타겟_끝()}",
                                $"{split.Remaining}{Strings.남은_타겟_끝_En()}");
                    }
                    finally
                    {
                        // On cancellation the undo backup label is kept for the closing summary.
                        if (progress.IsCancelled)
                            undoNote = progress.Undo.GetLocalizedLabel(null);
                        QUANOVIO.Shared.SplitRun.EndActive();
                        // Cleared before links are reloaded so nothing else writes undo backups
                        // through it.
                        progressWindow = null;

                        int reloaded = 0;
                        foreach (var lt in unloadedLinks)
                        {
                            reloaded++;
                            progress.ReportProgress(
                                Shared.Lang.T(Strings.링크_다시_불러오는_중(), Strings.링크_다시_불러오는_중_En()),
                                reloaded - 1, unloadedLinks.Count,
                                Shared.Lang.T($"{Strings.진행_번호()}{reloaded}{Strings.슬래시()}{unloadedLinks.Count}",
                                    $"{Strings.진행_번호_En()}{reloaded}{Strings.슬래시()}{unloadedLinks.Count}"));
                            // A failed reload is ignored, so that link stays unloaded.
                            try { lt.Load(); } catch { }
                        }

                        // End receives the swap by reference and may return a note, which is shown
                        // among the reasons.
                        var swapNote = QUANOVIO.Shared.HostSwap.End(app, ref hostSwap);
                        if (swapNote != null) reasons.Add(swapNote);
                    }
                }
            }

            // The undo and split notes come before the counts in the final summary.
            string undoClosing = undoNote != null ? Strings.되돌리기_백업_접두() + undoNote + Strings.문장_끝() : Strings.빈_문자열();
            string splitClosing = splitNote != null ? Strings.나눠_진행_접두() + splitNote + Strings.문장_끝() : Strings.빈_문자열();

            string flowText = undoClosing + splitClosing + Shared.Lang.T(
                $"{Strings.완료_접두()}{done}{Strings.요약_추가()}{added}{Strings.요약_갱신()}{updated}{Strings.요약_끝()}",
                $"{Strings.요약_완료_En()}{done}{Strings.요약_추가_En()}{added}{Strings.요약_갱신_En()}{updated}{Strings.요약_끝_En()}");

            if (failed > 0)
                flowText += Shared.Lang.T(
                    $"{Strings.실패_접두()}{failed}{Strings.실패_건()}",
                    $"{Strings.실패_접두()}{failed}{Strings.실패_건_En()}");

            // Reasons are grouped by ReasonGroup.Text and appended after a header.
            if (reasons.Count > 0)
                flowText = flowText + Strings.실패_원인_머리() + QUANOVIO.Shared.ReasonGroup.Text(reasons, Strings.실패_원인_구분(), 20);

            // Called exactly once on every path that reaches the end of the method.
            OnDone?.Invoke(flowText);
        }

        // ============================================================
        // 경로 비교 / 이미 열린 문서 확인
        // ============================================================

        /// <summary>같은 파일의 이름·경로가 다른 형태로 적혀도 같은 파일이 될 만한 비교</summary>
        private static bool SamePath(string a, string b)
        {
            // Two blank paths never match, so an unsaved host never equals a target.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            // GetFullPath normalises relative parts. If it throws, the raw string is compared
            // instead.
            try { a = Path.GetFullPath(a); } catch { }
            try { b = Path.GetFullPath(b); } catch { }
            // The comparison ignores case, so "C:\A\..\b.rvt" and "c:\B.RVT" compare equal.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>같은 파일이 이미 (링크가 아닌) 문서로 열려 있는지</summary>
        private static bool IsOpenTarget(UIApplication app, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // Linked and invalid documents are ignored. Only documents the user has open can
                // block opening a target.
                foreach (Document d in app.Application.Documents)
                {
                    if (d == null || !d.IsValidObject || d.IsLinked) continue;
                    string p = null;
                    try { p = d.PathName; } catch { }
                    if (SamePath(p, path)) return true;
                }
            }
            catch { }
            // A failure while enumerating documents counts as not open.
            return false;
        }

        // ============================================================
        // Apply — 타겟 1건 복사 (열기 → 적용 → 중앙모델이면 보내기 → 닫기). 메인 스레드.
        // ============================================================
        private bool ApplyOne(UIApplication app, DefinitionFile defs, TargetFileItem t,
            string hostPath, ref int added, ref int updated, List<string> reasons, out string status)
        {
            // status is always assigned so the caller can show it on every path.
            status = Strings.빈_문자열();
            Document tdoc = null;
            Shared.CentralLocal session = null;
            try
            {
                if (!File.Exists(t.FullPath)) { status = Shared.Lang.T(Strings.파일을_찾을_수_없습니다(), Strings.파일을_찾을_수_없습니다_En()); return false; }
                // The host or an already open document is refused. This returns false with
                // openSkipped still false, so the caller counts it as an immediate failure and
                // does not retry it.
                if (SamePath(hostPath, t.FullPath) || IsOpenTarget(app, t.FullPath))
                {
                    status = SamePath(hostPath, t.FullPath)
                        ? Shared.Lang.T(Strings.호스트_문서__건너뜀(), Strings.호스트_문서__건너뜀_En())
                        : Shared.Lang.T(Strings.열린_문서__건너뜀(), Strings.열린_문서__건너뜀_En());
                    return false;
                }

                var mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(t.FullPath);

                var openOpt = new OpenOptions();
                // All worksets are opened so elements in every workset are available while the
                // plans are applied.
                openOpt.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
                session = Shared.CentralLocal.Open(app.Application, t.FullPath, openOpt, SyncCentral, true);
                tdoc = session.Doc;
                if (tdoc == null)
                {
                    status = Shared.Lang.T(Strings.열_수_없음__파일_잠김_또는_손상_가능(), Strings.열_수_없음__파일_잠김_또는_손상_가능_En());
                    return false;
                }

                // The added and updated totals accumulate across files through the ref parameters.
                // Per-file notes are added as reasons even on success.
                var r = CopyParamService.ApplyTo(tdoc, defs, Plans, ExistingMode);
                added += r.Added;
                updated += r.Updated;
                foreach (var nt in r.Notes) reasons.Add(t.Name + Strings.이름_구분() + nt);

                // 되돌리기 백업 — 진행 창이 떠 있을 때만
                progressWindow?.Undo.ApplyDocumentText(tdoc, t.FullPath, t.Name);

                // Saved before the status is built, so a save failure goes to the catch block and
                // the file counts as failed.
                session.SaveBack(Strings.공유매개변수_복사_작업명());

                // The skipped count is appended only when it is positive.
                string koText = $"{Strings.결과_추가()}{r.Added}{Strings.결과_갱신()}{r.Updated}"
                    + (r.Skipped <= 0 ? Strings.빈_문자열() : $"{Strings.결과_건너뜀()}{r.Skipped}");
                string enText = $"{Strings.결과_추가_En()}{r.Added}{Strings.결과_갱신_En()}{r.Updated}"
                    + (r.Skipped <= 0 ? Strings.빈_문자열() : $"{Strings.결과_건너뜀_En()}{r.Skipped}");

                status = Shared.Lang.T(koText, enText);
                return true;
            }
            catch (Exception ex)
            {
                status = ex.Message;
                // A quiet-open skip is flagged for the caller's retry logic and is not yet
                // recorded as a reason.
                openSkipped = ex is QUANOVIO.Shared.OpenQuiet.SkippedException;
                if (!openSkipped) reasons.Add(t.Name + Strings.이름_구분() + ex.Message);
                return false;
            }
            finally
            {
                // The session is closed on every path, including success after SaveBack and early
                // returns.
                session?.Close();
            }
        }

        private static ElementId ToId(long id) => new ElementId(id);

        public string GetName() => Strings.공유매개변수_복사_작업명();
    }
}
