/*
 * Runs as a Revit external event that takes each path in FilesToProcess, opens it without an
 * audit, deletes unused family symbols and group types over several passes, and saves the result
 * to a path under OutputFolder. Central workshared files are opened detached with their worksets
 * preserved, and are saved back as a new central model. Delete candidates come from
 * PerformanceAdviser rules whose names mention unused items, with a scan of type references as the
 * fallback. Callers set the file list, folder, collision action, popup and callbacks before
 * raising the event, and progress goes out through OnFileProgress, OnLog and Popup. After three
 * failures in a row with the same message and no success between them, the remaining files are
 * skipped.
 */
namespace QUANOVIO.AutoDetach.Handlers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using global::App.Failures;
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using QUANOVIO.AutoDetach.Models;

    /// <summary>
    /// 선택된 파일마다
    /// 1) Audit 없이 열기(워크셰어링 중심 파일은 분리)  2) 미사용 항목(FamilySymbol, GroupType) 반복 Delete
    /// 3) 출력 폴더에 SaveAs.  워크셰어링 파일은 SaveAsCentral 옵션 적용.
    /// 원본 선택 파일은 수정하지 않는다.
    /// </summary>
    public class PurgeFilesHandler : IExternalEventHandler
    {
        /// <summary>
        /// Each pass collects candidates again, so items that become unused after an earlier
        /// deletion can be removed in a later pass; this constant caps the passes per file.
        /// </summary>
        private const int MAX_PASSES_PER_FILE = 3;

        /// <summary>
        /// The setter accepts null, which ExecuteCore handles in the same way as an empty list.
        /// </summary>
        private List<string> files = new List<string>();
        private string outputFolder;
        /// <summary>
        /// Overwrite needs no special step, because SaveAs is called with OverwriteExistingFile set
        /// to true.
        /// </summary>
        private FileCollisionAction collisionAction = FileCollisionAction.Overwrite;

        public List<string> FilesToProcess
        {
            get => files;
            set => files = value;
        }

        public string OutputFolder
        {
            get => outputFolder;
            set => outputFolder = value;
        }

        /// <summary>출력 경로 충돌 처리 방식</summary>
        public FileCollisionAction CollisionAction
        {
            get => collisionAction;
            set => collisionAction = value;
        }

        /// <summary>진행·실행취소 팝업</summary>
        internal CheckBoxSelection.ProgressWindow Popup { get; set; }

        /// <summary>같은 외부이벤트가 여러 번 호출될 때 팝업 Done 집계가 겹치지 않도록 보정</summary>
        public int PopupDoneBase { get; set; }

        /// <summary>이번 팝업 세션 전체 파일 수</summary>
        public int PopupTotal { get; set; }

        /// <summary>사용자가 진행 팝업에서 중단했는지 여부</summary>
        public bool Cancelled { get; private set; }

        /// <summary>파일별 상태 변화 통보(파일경로, 상태, 상세)</summary>
        public Action<string, FileStatus, string> OnFileProgress { get; set; }
        /// <summary>
        /// OnLog receives every line passed to Log, and OnCompleted is invoked at the end of a run,
        /// including when an exception reaches Execute.
        /// </summary>
        public Action<string> OnLog { get; set; }
        public Action OnCompleted { get; set; }

        /// <summary>
        /// This is the name Revit reports for this external event handler.
        /// </summary>
        public string GetName() => "AutoDetach.PurgeFiles";

        /// <summary>
        /// Every exception is caught here, so none propagates back into Revit; the inner try also
        /// swallows any error raised by logging or by the completion callback.
        /// </summary>
        public void Execute(UIApplication uiApp)
        {
            try
            {
                ExecuteCore(uiApp);
            }
            catch (Exception ex)
            {
                try
                {
                    Log(QUANOVIO.Shared.Lang.T(
                        "Purge 처리 중 오류: " + ex.Message,
                        "Purge 처리 중 오류: " + ex.Message));
                    OnCompleted?.Invoke();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Files are handled one at a time, each in the order: pause or cancel check, progress
        /// report, repeat-abort check, output collision check, open, purge, save, close.
        /// </summary>
        private void ExecuteCore(UIApplication uiApp)
        {
            // 확인창 없이 곧바로 처리 시작. 오류가 나는 파일은 건너뛰고 계속 진행.
            if (FilesToProcess == null || FilesToProcess.Count == 0)
            {
                Log(QUANOVIO.Shared.Lang.T("선택된 파일이 없습니다.", "선택된 파일이 없습니다."));
                OnCompleted?.Invoke();
                return;
            }

            Application app = uiApp.Application;
            int ok = 0;
            int fail = 0;
            string repeatedFailMsg = null;
            int repeatedFailCount = 0;
            bool abortBatch = false;
            int sessionIndex = 0;
            Log(QUANOVIO.Shared.Lang.T(
                $"Purge 시작: {FilesToProcess.Count}개 파일",
                $"Purge 시작: {FilesToProcess.Count}개 파일"));
            // After a cancel the loop does not break; each later file is checked again and marked
            // Skipped while WaitWhilePaused returns false, so every file still gets a final
            // status.
            Cancelled = false;
            foreach (string src in FilesToProcess)
            {
                if (Popup != null && !Popup.WaitWhilePaused())
                {
                    Cancelled = true;
                    FileDone(src, FileStatus.Skipped,
                        QUANOVIO.Shared.Lang.T("Cancelled", "Cancelled"));
                    continue;
                }

                // PopupDoneBase shifts the count so that several runs can share one popup; with a
                // base of 5, the third file here reports 7 done and shows "8/PopupTotal".
                Popup?.ReportProgress(Path.GetFileName(src), PopupDoneBase + sessionIndex, PopupTotal, null);
                Popup?.SetProgressText(QUANOVIO.Shared.Lang.T(
                    $"진행 중 {PopupDoneBase + sessionIndex + 1}/{PopupTotal}",
                    $"진행 중 {PopupDoneBase + sessionIndex + 1}/{PopupTotal}"));
                // The index grows before the abort and collision checks, so files that are skipped
                // still advance the popup count.
                sessionIndex++;
            // TrackRepeatedFail sets abortBatch, and from then on every remaining file in this run
            // is skipped.
            if (abortBatch)
            {
                FileDone(src, FileStatus.Skipped,
                    QUANOVIO.Shared.Lang.T(
                        "이전 파일에서 같은 오류가 반복되어 이 파일은 생략합니다.",
                        "이전 파일에서 같은 오류가 반복되어 이 파일은 생략합니다."));
                continue;
            }
            string fn = Path.GetFileName(src);

            string outPath = OutputNaming.BuildOutputPath(OutputFolder, src, Resources.Strings.aqQ(), false);
            // The collision is checked before the file is opened, so a Skip costs no open.
            if (File.Exists(outPath))
            {
                if (CollisionAction == FileCollisionAction.Skip)
                {
                    FileDone(src, FileStatus.Skipped,
                        QUANOVIO.Shared.Lang.T("출력 파일이 이미 존재해 건너뜀", "출력 파일이 이미 존재해 건너뜀"));
                    Log(QUANOVIO.Shared.Lang.T(
                        "건너뜀: " + fn + " (기존 파일)",
                        "건너뜀: " + fn + " (기존 파일)"));
                    continue;
                }
                else if (CollisionAction == FileCollisionAction.Rename)
                {
                    // With Rename, "X.rvt" becomes "X (2).rvt" or the next free number; if none is
                    // free the same path comes back and SaveAs overwrites it.
                    outPath = PathHelper.GetAvailableFilePath(outPath);
                }
                // Overwrite는 SaveAs가 덮어씀
            }

            FileDone(src, FileStatus.Processing,
                QUANOVIO.Shared.Lang.T("Purge 처리 중...", "Purge 처리 중..."));
            Log("[" + fn + "] Purge 처리 시작...");

            Document doc = null;
            try
            {
                ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(src);
                var openOpts = new OpenOptions { Audit = false };

                // If the file information cannot be read, the file is treated as not central and
                // opened without detaching.
                bool isWs = IsCentralWorkshared(src);
                if (isWs)
                {
                    openOpts.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                    // Opening with all worksets closed leaves workset contents unloaded, while
                    // detaching keeps the worksets themselves in the copy.
                    var wcfg = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
                    openOpts.SetOpenWorksetsConfiguration(wcfg);
                    Log(QUANOVIO.Shared.Lang.T(
                        "중심 파일에서 분리하여 여는 중…",
                        "중심 파일에서 분리하여 여는 중…"));
                }

                Log(QUANOVIO.Shared.Lang.T("Revit에서 파일 여는 중…", "Revit에서 파일 여는 중…"));
                doc = QUANOVIO.Shared.OpenQuiet.Open(app, modelPath, openOpts);
                // A failed open is counted and fed to repeat tracking, so the same open error
                // three times in a row stops the batch.
                if (doc == null)
                {
                    FileDone(src, FileStatus.Error, QUANOVIO.Shared.Lang.T("파일을 열지 못했습니다", "파일을 열지 못했습니다"));
                    Log(QUANOVIO.Shared.Lang.T("Revit에서 파일 열기에 실패했습니다.", "Revit에서 파일 열기에 실패했습니다."));
                    fail++;
                    TrackRepeatedFail(QUANOVIO.Shared.Lang.T("파일을 열지 못했습니다.", "파일을 열지 못했습니다."),
                        ref repeatedFailMsg, ref repeatedFailCount, ref abortBatch);
                    continue;
                }

                Log(QUANOVIO.Shared.Lang.T("미사용 항목 정리 중…", "미사용 항목 정리 중…"));
                int purged = PurgeUnused(doc);
                string outFileName = Path.GetFileName(outPath);
                // Only one backup file is kept next to the saved output.
                var saveOpts = new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 };
                // A document that is still workshared after opening is saved as a new central
                // model, with transmitted status left as it is.
                if (doc.IsWorkshared)
                    saveOpts.SetWorksharingOptions(new WorksharingSaveAsOptions
                    {
                        SaveAsCentral = true,
                        ClearTransmitted = false,
                    });

                // 저장 전에 출력 파일이 이미 있었는지 기록
                bool outputExisted = File.Exists(outPath);
                doc.SaveAs(outPath, saveOpts);

                // The existence check is made before SaveAs, because afterwards the file always
                // exists; new outputs and overwritten outputs are passed to Popup.Undo through
                // different members.
                if (!outputExisted)
                {
                    Popup?.Undo.A(outPath);
                }
                else
                    Popup?.Undo.a(Path.GetFileName(outPath) + QUANOVIO.Shared.Lang.T(
                        " — 기존 출력 파일을 덮어씀",
                        " — 기존 출력 파일을 덮어씀"));

                // The document closes without saving, so only the SaveAs copy is written; doc is
                // set to null so the catch below does not try to close it again.
                try { doc.Close(false); } catch { }
                doc = null;

                FileDone(src, FileStatus.Done, QUANOVIO.Shared.Lang.T(
                    $"{purged}개 항목 정리 완료",
                    $"{purged}개 항목 정리 완료"));
                Log(QUANOVIO.Shared.Lang.T(
                    "미사용 항목 " + purged + "개 정리 → 출력: " + outFileName,
                    "✅ 미사용 항목 " + purged + "개 정리 → 출력: " + outFileName));
                ok++;
                // A success resets tracking, so only failures with no success between them count
                // toward the abort.
                repeatedFailMsg = null;
                repeatedFailCount = 0;   // 성공하면 반복 오류 카운터 초기화
            }
            catch (Exception ex)
            {
                // Closing is best effort; when the message is blank, the exception type name
                // stands in for it.
                try { doc?.Close(false); } catch { }
                // 일부 예외는 Message가 비어 있어 형식 이름으로 대신 표시
                string msg = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
                FileDone(src, FileStatus.Error, msg);
                Log(QUANOVIO.Shared.Lang.T(
                    "오류: " + msg,
                    "오류: " + msg));
                fail++;
                TrackRepeatedFail(msg, ref repeatedFailMsg, ref repeatedFailCount, ref abortBatch);
            }
            }

            // ok plus fail can be less than the file count, because skipped files add to neither.
            string t2 = $"작업 완료: 총 {ok}개 완료 / {fail}개 오류";
            Log(QUANOVIO.Shared.Lang.T(
                t2,
                $"모든 파일 처리 완료: {ok}개 완료, {fail}개 오류"));
            OnCompleted?.Invoke();
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// 미사용 패밀리 심볼(FamilySymbol) + 그룹(GroupType)을 반복 Delete.
        /// 더 이상 삭제되는 항목이 없거나 최대 반복 횟수에 이르면 멈추고 누적 삭제 수를 반환.
        /// </summary>
        private int PurgeUnused(Document doc)
        {
            // Example: pass 1 deletes 40 and pass 2 deletes 5, then pass 3 still runs because both
            // passes deleted something, giving a total of at least 45.
            int total = 0;
            for (int pass = 1; pass <= MAX_PASSES_PER_FILE; pass++)
            {
                // An empty result from both the adviser and the scan ends the loop before any
                // transaction is opened.
                ICollection<ElementId> baseIds = CollectCandidatesViaAdviser(doc);
                if (baseIds == null || baseIds.Count == 0) break;

                Log(QUANOVIO.Shared.Lang.T(
                    "[" + pass + "/" + MAX_PASSES_PER_FILE + "] 미사용 항목 " + baseIds.Count + "개 Delete 중…",
                    "[" + pass + "/" + MAX_PASSES_PER_FILE + "] 미사용 항목 " + baseIds.Count + "개 Delete 중…"));

                int deletedInPass = DeletePass(doc, baseIds, pass);
                total += deletedInPass;

                if (deletedInPass == 0)
                {
                    break;
                }
            }
            return total;
        }

        /// <summary>
        /// 후보를 한 번에(batch) Delete.
        /// batch가 실패하면 항목별로 fallback해서 삭제 가능한 것만 Delete.
        /// </summary>
        private int DeletePass(Document doc, ICollection<ElementId> baseIds, int pass)
        {
            using (var tx = new Transaction(doc, "AutoDetach.Purge." + pass))
            {
                tx.Start();
                try
                {
                    // Delete returns every removed id, including dependent elements, so the count
                    // can be larger than baseIds.Count.
                    var r = doc.Delete(baseIds.ToList());
                    TxCheck.CommitOrThrow(tx);
                    return r == null ? 0 : r.Count;
                }
                catch
                {
                    // 일부 항목이 삭제할 수 없으면 전체 batch가 roll-back됨 -> fallback
                    TxCheck.RollBackIfOpen(tx);
                }
            }

            // ── 항목별 fallback: 한 개가 실패해도 나머지는 진행
            int deleted = 0;
            // Each id gets its own transaction, so an item that cannot be deleted rolls back only
            // itself.
            foreach (ElementId id in baseIds)
            {
                try
                {
                    using (var tx = new Transaction(doc, "AutoDetach.PurgeOne"))
                    {
                        tx.Start();
                        doc.Delete(id);
                        TxCheck.CommitOrThrow(tx);
                        // In this fallback each successful Delete counts as one, even if
                        // dependents were removed with it.
                        deleted++;
                    }
                }
                catch
                {
                    // 삭제할 수 없는 항목은 건너뛰고 다음 항목으로 진행
                }
            }
            return deleted;
        }

        /// <summary>
        /// PerformanceAdviser 의 미사용 항목 규칙으로 Delete 후보를 추출.
        /// 규칙이 없거나 결과가 없거나 실패하면 요소 참조 스캔으로 대신한다.
        /// </summary>
        private ICollection<ElementId> CollectCandidatesViaAdviser(Document doc)
        {
            try
            {
                var adviser = PerformanceAdviser.GetPerformanceAdviser();
                // Rules are chosen by whether their display name contains "Unused" or the Korean
                // word for it, so rule names in other languages match no rule and the scan is used
                // instead.
                List<PerformanceAdviserRuleId> unusedRuleIds = adviser.GetAllRuleIds()
                .Where(id =>
                {
                    try
                    {
                        string name = adviser.GetRuleName(id) ?? string.Empty;
                        return name.IndexOf("Unused", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("미사용",   StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                    catch { return false; }
                })
                .ToList();

                if (unusedRuleIds.Count == 0)
                {
                    return CollectCandidatesByElementScan(doc);
                }

                // Every failing element reported by the chosen rules becomes a candidate, and the
                // HashSet drops ids that several rules report.
                IList<FailureMessage> failures = adviser.ExecuteRules(doc, unusedRuleIds);
                var set = new HashSet<ElementId>();
                foreach (FailureMessage f in failures)
                    foreach (ElementId fid in f.GetFailingElements())
                        set.Add(fid);

                if (set.Count == 0)
                    return CollectCandidatesByElementScan(doc);

                return set.ToList();
            }
            catch
            {
                return CollectCandidatesByElementScan(doc);
            }
        }

        // ── fallback: 요소 참조 스캔으로 사용되지 않는 패밀리/그룹 타입 수집
        private ICollection<ElementId> CollectCandidatesByElementScan(Document doc)
        {
            Log(QUANOVIO.Shared.Lang.T(
                "[후보수집] 사용되고 있지 않는 패밀리/그룹 종류 참조 스캔 중…",
                "[후보수집] 사용되고 있지 않는 패밀리/그룹 종류 참조 스캔 중…"));

            // These are the type ids referenced by any non-type element, meaning every type that
            // has at least one instance.
            var inUseTypes = new HashSet<ElementId>(
                new FilteredElementCollector(doc).WhereElementIsNotElementType()
                    .Where(e => e.GetTypeId() != null && e.GetTypeId() != ElementId.InvalidElementId)
                    .Select(e => e.GetTypeId()));

            var inUseGroups = new HashSet<ElementId>(
                new FilteredElementCollector(doc).OfClass(typeof(Group)).Cast<Group>().Select(g => g.GetTypeId()));

            var ids = new List<ElementId>();
            // Family symbols that no instance references count as unused.
            ids.AddRange(new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(fs => !inUseTypes.Contains(((Element)fs).Id)).Select(fs => ((Element)fs).Id));
            // Group types that no placed Group references count as unused.
            ids.AddRange(new FilteredElementCollector(doc).OfClass(typeof(GroupType)).Cast<Element>()
                .Where(gt => !inUseGroups.Contains(gt.Id)).Select(gt => gt.Id));
            return ids;
        }

        private static bool IsCentralWorkshared(string path)
        {
            try
            {
                BasicFileInfo info = BasicFileInfo.Extract(path);
                // Only files that are both workshared and central return true; any read error
                // returns false.
                return info.IsWorkshared && info.IsCentral;
            }
            catch { return false; }
        }

        /// <summary>파일별 상태 변화를 알리고 팝업에도 반영합니다.</summary>
        private void FileDone(string path, FileStatus status, string detail)
        {
            OnFileProgress?.Invoke(path, status, detail);
            try
            {
                // Done maps to 2, Error and Skipped map to 3, any other non-default status maps to
                // 1, and the default value maps to 0; only step 3 passes the detail text to the
                // popup.
                int step = status == FileStatus.Done
                    ? 2
                    : (status == FileStatus.Error || status == FileStatus.Skipped)
                        ? 3
                        : status != default(FileStatus) ? 1 : 0;
                Popup?.SetFileState(path, step, step == 3 ? detail : null);
            }
            catch { }
        }

        /// <summary>로그를 전달하고, 정해진 접두어로 시작하는 줄은 팝업에도 표시</summary>
        private void Log(string m)
        {
            OnLog?.Invoke(m);
            // Every message goes to OnLog, but only those starting with the configured prefix are
            // also shown, trimmed, in the popup.
            if (Popup != null && !string.IsNullOrWhiteSpace(m)
                && m.StartsWith(Resources.Strings.gT()))
            {
                Popup.ReportDetail(m.Trim());
            }
        }

        private void TrackRepeatedFail(string msg, ref string lastFailMsg, ref int failCount, ref bool abort)
        {
            // The comparison is ordinal, so messages must match exactly; the sequence A, A, A
            // counts 1, 2, 3 and aborts, while A, B, A resets to 1 each time.
            if (string.Equals(msg, lastFailMsg, StringComparison.Ordinal))
                failCount++;
            else { lastFailMsg = msg; failCount = 1; }
            // Once the count reaches three, abort is set, and two log lines record the count and
            // the repeated message.
            if (failCount >= 3)
            {
                abort = true;
                string t = QUANOVIO.Shared.Lang.T(
                    "오류 반복: " + failCount + "회",
                    "⛔ 오류 " + failCount + "회 반복");
                Log(t);
                Log(QUANOVIO.Shared.Lang.T(
                    "반복된 문제: " + msg,
                    "다량에서 역시 같은 문제: " + msg));
            }
        }
    }
}
