/*
 * Runs the tool's Revit-side work inside an external event: listing parameters, scanning the
 * distinct values of a chosen parameter across the open model and its loaded links, and splitting
 * a model by those values. Execute dispatches on Request, and results go back through the On…
 * callbacks. Request and the parameter choices must be set before the event is raised. In the
 * normal split, each group's source file is copied to the temp folder, opened, stripped of
 * elements outside the group, optionally stripped of links and purged, and saved to the output
 * folder. The in-place mode deletes matching elements from the open model and leaves saving to the
 * user. Link notes, warnings and per-link caches are shared across the groups of one run and
 * cleared at its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using App.Failures;
using CheckBoxSelection;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoSeparate
{
    /// <summary>
    /// Revit 엔진 스레드에서 실제 분리·저장.
    /// DB 쓰기 = Revit API 정상 경로(트랜잭션·SaveAs). 네이티브 COM 편법 없음.
    /// </summary>
    public class WorksetSeparatorHandler : IExternalEventHandler
    {
        // ── 요청 ──────────────────────────────────────────────────────────
        public HandlerRequest Request { get; set; }
        /// <summary>
        /// The parameter whose values define the groups. LoadValues also swaps it for a moment when
        /// scanning the exclude parameter.
        /// </summary>
        public ParamChoice ValueParam { get; set; }
        public ParamChoice ExcludeParam { get; set; }
        // 원본(창을 연 그 모델) 변경 여부. true면 분리 전 반드시 저장 유도.
        public bool SourceIsModified { get; private set; }
        // 파라미터 스캔 시 함께 센 링크 문서 수(진단용). 0이면 링크가 안 잡힌 것.
        public int ScannedLinkDocs { get; private set; }
        // 링크에만 존재하는 값의 가짓수(진단용).
        public int LinkOnlyValues { get; private set; }
        /// <summary>
        /// Read by every separation step. RunSeparation returns at once when it is null, but most
        /// helpers also guard against null.
        /// </summary>
        public SeparateSettings Settings { get; set; }

        /// <summary>
        /// Volatile because the progress window's cancel callback sets it while the blocking loops
        /// on the engine thread read it between groups and between linked files.
        /// </summary>
        public volatile bool CancelRequested;

        // ── 결과 ──────────────────────────────────────────────────────────
        public bool WasCancelled { get; private set; }
        /// <summary>
        /// Counts group files saved in this run. The in-place path sets it to 1 on success.
        /// </summary>
        public int MadeCount { get; private set; }
        public bool WasInPlace { get; private set; }
        public int RemovedCount { get; private set; }
        public List<string> LinkNotes { get { return linkNotes; } }
        public List<KeyValuePair<string, string>> LinkWarnings { get { return linkWarnings; } }
        /// <summary>
        /// Counts distinct output paths of link copies saved in this run, not the links attempted.
        /// </summary>
        public int LinkMadeCount { get { return linkSeenProduced.Count; } }

        // ── 결과 알림 (UI 스레드 콜백) ─────────────────────────────────────
        public Action<List<ParamChoice>> OnParamsLoaded { get; set; }
        public Action<List<ValueItem>, int> OnValuesLoaded { get; set; }   // (values, paramNoneCount)
        public Action<List<ValueItem>> OnExcludeValuesLoaded { get; set; }
        public Action<string> OnStatusUpdate { get; set; }
        public Action<string> OnGroupDone { get; set; }
        public Action OnComplete { get; set; }
        public Action<string> OnError { get; set; }

        /// <summary>
        /// Free-text notes for the result report, such as the note that there is no linked model to
        /// separate.
        /// </summary>
        private readonly List<string> linkNotes = new List<string>();
        /// <summary>
        /// Output paths already saved for link copies. A second request for the same path is then
        /// reported as done without opening the link again.
        /// </summary>
        private readonly HashSet<string> linkSeenProduced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per link source path, the set of select-parameter values found in that link. It is
        /// filled once per run by RecordLinked and used by ExplainLinkSkip to skip groups with no
        /// matching elements.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> linkValueSets = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per link source path in exclude-only mode, whether the link holds any excluded value.
        /// </summary>
        private readonly Dictionary<string, bool> linkHasExcluded = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pairs of (reason, link name) for links that were not produced.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> linkWarnings = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Entry point that Revit calls on its API thread when the external event fires. Any
        /// exception from a request, including the InvalidOperationException thrown for cloud
        /// central models, is turned into an OnError call.
        /// </summary>
        public void Execute(UIApplication uiApp)
        {
            try
            {
                switch (Request)
                {
                    case HandlerRequest.LoadParams:
                        LoadParams(uiApp);
                        break;
                    case HandlerRequest.LoadValues:
                        LoadValues(uiApp, false);
                        break;
                    case HandlerRequest.LoadExcludeValues:
                        LoadValues(uiApp, true);
                        break;
                    case HandlerRequest.StartSeparation:
                        RunSeparation(uiApp);
                        break;
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                // Reset even after a failure, so a later raise without a new request does nothing.
                Request = HandlerRequest.None;
            }
        }

        public string GetName() { return "AutoSeparate_Engine"; }

        // ══════════════════════════════════════════════════════════════════
        //  파라미터 목록 (인스턴스 + 타입)
        // ══════════════════════════════════════════════════════════════════

        private void LoadParams(UIApplication uiApp)
        {
            // Reads the project parameter bindings of the active document. Only parameters bound
            // as ElementBinding are listed.
            Document doc = uiApp.ActiveUIDocument.Document;
            var list = new List<ParamChoice>();

            try
            {
                // 실행 중인 Revit에 바인딩된 프로젝트 파라미터 (인스턴스 + 타입)
                DefinitionBindingMapIterator iter = doc.ParameterBindings.ForwardIterator();
                // Walks every binding once. An exception ends the walk, and the entries gathered
                // before it stay in the list.
                iter.Reset();
                while (iter.MoveNext())
                {
                    Definition def = iter.Key;
                    ElementBinding binding = iter.Current as ElementBinding;
                    if (def == null || binding == null) continue;

                    var cats = new List<string>();
                    try
                    {
                        foreach (Category c in binding.Categories)
                            if (c != null) cats.Add(c.Name);
                    }
                    catch { /* ignore */ }
                    // The category summary shows up to three names. For example, five categories
                    // A–E give "A, B, C 외 2".
                    cats.Sort(StringComparer.CurrentCulture);
                    string catsText = cats.Count == 0
                        ? ""
                        : cats.Count <= 3
                        ? string.Join(", ", cats.ToArray())
                        : string.Join(", ", cats.Take(3).ToArray()) + " 외 " + (cats.Count - 3).ToString();

                    list.Add(new ParamChoice
                    {
                        Name = def.Name,
                        IsBuiltIn = false,
                        CategoriesText = catsText
                    });
                }
            }
            catch
            {
                // 바인딩 스냅샷 예외 → 비움
            }

            // 사용자 파라미터는 이름 사전순
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));

            // The two built-in choices always lead the list and are looked up by their stored
            // built-in id, which GetParamValue casts back to BuiltInParameter. The project
            // parameters follow in name order.
            var builtIns = new List<ParamChoice>
            {
                new ParamChoice { Name = Lang.T("Workset", "워크셋"), IsBuiltIn = true, BuiltInParameterId = -1010106, CategoriesText = Lang.T("Unassigned", "미지정") },
                new ParamChoice { Name = Lang.T("Base Level", "베이스 레벨"), IsBuiltIn = true, BuiltInParameterId = -1001203, CategoriesText = Lang.T("Unassigned", "미지정") }
            };
            builtIns.AddRange(list);
            OnParamsLoaded?.Invoke(builtIns);
        }

        // ══════════════════════════════════════════════════════════════════
        //  파라미터 고유값 스캔
        // ══════════════════════════════════════════════════════════════════

        private void LoadValues(UIApplication uiApp, bool exclude = false)
        {
            Document doc = uiApp.ActiveUIDocument.Document;
            // The same scan serves both the group parameter and the exclude parameter. With no
            // choice made, the matching callback still fires with an empty list so the UI can
            // clear itself.
            ParamChoice pick = exclude ? ExcludeParam : ValueParam;
            if (pick == null)
            {
                if (exclude) OnExcludeValuesLoaded?.Invoke(new List<ValueItem>());
                else OnValuesLoaded?.Invoke(new List<ValueItem>(), 0);
                return;
            }

            // 제외 파라미터도 같은 값 스캔을 재사용한다.
            ParamChoice prevPick = ValueParam;
            // LoadValuesCore reads ValueParam directly, so the chosen parameter is swapped in and
            // the previous value is restored in finally, even when the scan throws.
            ValueParam = pick;
            try { LoadValuesCore(doc, exclude); }
            finally { ValueParam = prevPick; }
        }

        // 현재 ValueParam을 모델·연결 문서에서 읽어 결과 알림.
        private void LoadValuesCore(Document doc, bool exclude)
        {
            // 원본이 열린 채 변경됐는지 — true면 UI에서 저장 권유
            try { SourceIsModified = doc.IsModified; }
            catch { SourceIsModified = false; }

            // Ordinal keys, so values that differ only in case or culture form separate groups.
            var freq = new Dictionary<string, int>(StringComparer.Ordinal);
            int noneCount = 0;

            // ① 지금 열린 모델 — '값 그룹'에서 제외하는 종류를 빼고 센다
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (IsExcludedCategoryForGrouping(e)) continue;
                string v = GetParamValue(e, ValueParam);
                // noneCount counts elements with no readable value, from the host and from links
                // alike, and is reported only for the group-parameter scan.
                if (v == null) { noneCount++; continue; }
                int n; freq[v] = freq.TryGetValue(v, out n) ? n + 1 : 1;
            }

            // ② 연결된 링크 모델의 값도 같은 후보에 합친다.
            ScannedLinkDocs = 0;
            LinkOnlyValues = 0;
            // Snapshot of the values found in the open model before links are merged. Any key
            // missing from it after the merge is counted as link-only.
            var onLink = new HashSet<string>(freq.Keys, StringComparer.Ordinal); // 원본 문서가 가진 값
            // Per-value counts from the open model alone, kept apart from freq so each item can
            // show both the total and the host share.
            var hostCounts = new Dictionary<string, int>(freq, StringComparer.Ordinal);
            try
            {
                var seenPath = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // 같은 파일 중복 방지
                foreach (RevitLinkInstance inst in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
                {
                    Document ldoc = null;
                    // GetLinkDocument gives null for links that are not loaded, and those links
                    // are skipped.
                    try { ldoc = inst.GetLinkDocument(); } catch { }
                    if (ldoc == null) continue; // 아직 안 열린 링크

                    string p = "";
                    try { p = ldoc.PathName ?? ""; } catch { }
                    // Each link file is scanned once even when it is placed several times. Links
                    // whose path is empty are not deduplicated.
                    if (p.Length > 0 && !seenPath.Add(p)) continue;
                    ScannedLinkDocs++;

                    foreach (Element e in new FilteredElementCollector(ldoc).WhereElementIsNotElementType())
                    {
                        if (IsExcludedCategoryForGrouping(e)) continue;
                        string v = GetParamValue(e, ValueParam);
                        if (v == null) { noneCount++; continue; }
                        int n; freq[v] = freq.TryGetValue(v, out n) ? n + 1 : 1;
                    }
                }
            }
            catch
            {
                // 링크 잠금·손상 등 — 원본 스캔 결과로 그대로 진행
            }
            foreach (string k in freq.Keys)
                if (!onLink.Contains(k)) LinkOnlyValues++;

            // Worked case: the host has "L1" three times, and a link has "L1" twice and "L2" four
            // times. This gives L1 (Count 5, HostCount 3), L2 (Count 4, HostCount 0) and
            // LinkOnlyValues 1.
            var items = freq
                .Select(kv => { int hc; return new ValueItem { Value = kv.Key, Count = kv.Value, HostCount = hostCounts.TryGetValue(kv.Key, out hc) ? hc : 0 }; })
                .OrderBy(i => i.Value, StringComparer.CurrentCulture)
                .ToList();

            if (exclude)
            {
                OnExcludeValuesLoaded?.Invoke(items);
                return;
            }
            OnValuesLoaded?.Invoke(items, noneCount);
        }

        /// <summary>
        /// '값 그룹' 기준에서 제외하는 요소 — 상위 구성요소가 있는 중첩 패밀리 인스턴스.
        /// </summary>
        private static bool IsExcludedCategoryForGrouping(Element e)
        {
            // Only family instances nested in another family are excluded. Every other element
            // takes part in grouping, scanning and deletion checks.
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null) return false;
            try { return fi.SuperComponent != null; }
            catch { return false; }
        }

        /// <summary>요소의 파라미터 값을 표시 문자열로 읽는다. 값이 없거나 비어 있으면 null.</summary>
        private static string GetParamValue(Element e, ParamChoice pick)
        {
            Parameter p = null;
            try
            {
                // Built-in choices use the stored id. Others look up the first parameter with that
                // name, so two parameters sharing a name can read the wrong one.
                p = pick.IsBuiltIn ? e.get_Parameter((BuiltInParameter)pick.BuiltInParameterId) : e.LookupParameter(pick.Name);
            }
            catch { return null; }
            if (p == null || !p.HasValue) return null;

            string s = null;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        s = p.AsString();
                        break;
                    case StorageType.Integer:
                        // Integers prefer the display text, such as an enum or Yes/No label, and
                        // fall back to the raw number when there is none.
                        s = p.AsValueString() ?? p.AsInteger().ToString();
                        break;
                    case StorageType.Double:
                        // Doubles and element ids use only the display text, so a null display
                        // string makes the element count as having no value.
                        s = p.AsValueString();
                        break;
                    case StorageType.ElementId:
                        s = p.AsValueString();
                        break;
                }
            }
            catch { return null; }

            if (s == null) return null;
            // Trimming means " A" and "A" group together. A string made only of spaces counts as
            // no value.
            s = s.Trim();
            return s.Length != 0 ? s : null;
        }

        // ══════════════════════════════════════════════════════════════════
        //  분리 실행
        // ══════════════════════════════════════════════════════════════════

        // 원칙: 원본은 건드리지 않는다 — 그룹마다 원본 파일을 임시 사본으로 복제해 그 사본만 편집한다.
        private void RunSeparation(UIApplication uiApp)
        {
            // Version numbers such as "2024" are parsed to pick the bulk or one-by-one delete
            // path. A non-numeric value throws here and is reported by Execute.
            if (Settings == null) return;

            var app = uiApp.Application;
            var doc = uiApp.ActiveUIDocument.Document;
            int revitVersion = int.Parse(app.VersionNumber);
            bool workshared = doc.IsWorkshared;

            if (Settings.InPlace)
            {
                RunInPlaceSeparation(doc);
                return;
            }

            // For workshared models this is the central file. Since File.Copy reads it directly,
            // the check confirms that it can be reached as a file.
            string sourcePath = GetOriginalPath(doc);
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
            {
                OnError?.Invoke(Lang.T("Cannot access the original file. ", "원본 파일에 접근할 수 없습니다. ") + Lang.T("Save or verify the path.", "저장하거나 경로를 확인하세요."));
                return;
            }

            // Rebuilt from Settings rather than ValueParam, so the split does not depend on what
            // the value scan last left in place.
            var param = new ParamChoice
            {
                Name = Settings.ParamName,
                IsBuiltIn = Settings.ParamIsBuiltIn,
                BuiltInParameterId = Settings.ParamBip
            };

            // 실행마다 결과 명세(LinkNotes/LinkWarnings)는 초기화
            linkNotes.Clear();
            linkWarnings.Clear();
            linkSeenProduced.Clear();
            linkValueSets.Clear();
            linkHasExcluded.Clear();

            CancelRequested = false;
            WasCancelled = false;
            MadeCount = 0;
            WasInPlace = false;
            RemovedCount = 0;

            // Link paths are resolved once per run and reused for every group.
            var linkedFiles = Settings.SeparateLinks ? CollectLinkedFilePaths(doc) : new List<string>();
            if (Settings.SeparateLinks)
                OnStatusUpdate?.Invoke(Lang.T("Preparing: " + linkedFiles.Count + " linked model(s) to separate...", "준비: 분리할 연결 모델 " + linkedFiles.Count + "개..."));

            string sourceName = Path.GetFileNameWithoutExtension(sourcePath);
            int groupCount = Settings.Groups.Count;

            // 엔진 스레드의 이 루프는 블로킹이라 진행 창의 취소 요청을 루프 안에서 확인한다.
            ProgressWindow progress = ProgressWindow.Create("Auto Separate", true, null, false);
            progress.AddCancelled(() => { CancelRequested = true; });
            Action<string> prevStatus = OnStatusUpdate;
            OnStatusUpdate = msg =>
            {
                prevStatus?.Invoke(msg);
                if (msg != null && msg.StartsWith("[그룹] "))
                    progress.ReportDetail(msg.Trim());
            };
            try
            {
                for (int i = 0; i < groupCount; i++)
                {
                    // A false result from WaitWhilePaused is treated the same as a cancel request.
                    if (!progress.WaitWhilePaused())
                        CancelRequested = true;
                    if (CancelRequested) { WasCancelled = true; break; }

                    var group = Settings.Groups[i];
                    OnStatusUpdate?.Invoke(Lang.T("Preparing group " + (i + 1) + " / " + groupCount + ": " + group.Name, "그룹 준비 중 " + (i + 1) + " / " + groupCount + ": " + group.Name));
                    progress.ReportDetail(null);
                    progress.ReportProgress(Lang.T("Separation : " + sourceName + " - " + group.Name, "분리 : " + sourceName + " - " + group.Name), i, groupCount, Lang.T("Group " + (i + 1) + " / " + groupCount, "그룹 " + (i + 1) + " / " + groupCount));

                    // The values this group keeps. CollectDeadIds never deletes elements carrying
                    // one of these.
                    var values = new HashSet<string>(group.Values.Select(v => v.Value), StringComparer.Ordinal);

                    // When 998 numbered names are also taken, the group is reported as skipped and
                    // not counted in MadeCount.
                    string finalOut = ReserveUniqueOutputPath(BuildOutputPath(sourceName, group.Name));
                    if (finalOut == null)
                    {
                        OnGroupDone?.Invoke("Group " + group.Name + Lang.T(": skipped (limit reached)", ": 생략됨(제한 도달)"));
                        continue;
                    }

                    // A false result means a cancel was seen inside the group. Exceptions are not
                    // caught here, so they end the whole run through Execute's catch, after the
                    // finally block has disposed the progress window.
                    if (!SeparateOneGroup(app, revitVersion, workshared, sourcePath, finalOut, param, values, group.Name, linkedFiles))
                    {
                        WasCancelled = true;
                        OnGroupDone?.Invoke("Group " + group.Name + Lang.T(": cancelled", ": 취소됨"));
                        break;
                    }

                    MadeCount++;
                    OnGroupDone?.Invoke("Group " + group.Name + " → " + Path.GetFileName(finalOut));
                    progress.ReportProgress(null, i + 1, groupCount, null);
                }
            }
            finally
            {
                OnStatusUpdate = prevStatus;
                progress.Dispose();
            }

            OnStatusUpdate?.Invoke(WasCancelled
                ? Lang.T("Cancelled. " + MadeCount + " file(s) made.", "취소됨. " + MadeCount + "개 생성됨.")
                : Lang.T("Done.", "완료."));
            OnComplete?.Invoke();
        }

        /// <summary>
        /// 현재 열린 모델을 직접 잘라낸다 — 제외 조건에 걸린 요소를 열린 모델에서 삭제하고 저장은 하지 않는다.
        /// </summary>
        private void RunInPlaceSeparation(Document doc)
        {
            // 실행별 결과 초기화
            linkNotes.Clear();
            // Cleared so a report after an in-place run does not show link results from an earlier
            // copy run.
            linkWarnings.Clear();
            linkSeenProduced.Clear();
            linkValueSets.Clear();
            linkHasExcluded.Clear();

            CancelRequested = false;
            WasCancelled = false;
            MadeCount = 0;
            WasInPlace = true;
            RemovedCount = 0;
            int revitVersion = 0;
            // Failure to parse leaves 0, which later sends RemoveElements down the one-by-one
            // path.
            try { revitVersion = int.Parse(doc.Application.VersionNumber); } catch { }

            OnStatusUpdate?.Invoke(Lang.T("Separating current model...", "현재 모델에서 분리 중..."));

            // An unnamed, non-built-in choice and an empty keep-set are passed, so no group values
            // are protected. What is removed rests on the exclude filter and on the
            // select-parameter lookup under this unnamed choice.
            var param = new ParamChoice { Name = null, IsBuiltIn = false, BuiltInParameterId = 0 };

            List<ElementId> deads;
            try
            {
                deads = CollectDeadIds(doc, param, new HashSet<string>(StringComparer.Ordinal));
            }
            catch (Exception ex)
            {
                OnError?.Invoke(Lang.T("Failed to collect elements to separate: " + ex.Message, "분리 대상 요소 수집 실패: " + ex.Message));
                return;
            }

            // Nothing is changed and no transaction is opened, yet OnComplete still fires.
            if (deads.Count == 0)
            {
                RemovedCount = 0;
                OnStatusUpdate?.Invoke(Lang.T("Nothing to separate: no element to remove.", "제거할 요소가 없습니다."));
                OnGroupDone?.Invoke(Lang.T("No matching element. Check the separation conditions.", "조건에 맞는 요소가 없습니다. 분리 조건을 확인하세요."));
                OnComplete?.Invoke();
                return;
            }

            OnStatusUpdate?.Invoke(Lang.T("Found " + deads.Count.ToString("N0") + " element(s). Separating within the model...", "제거 대상 " + deads.Count.ToString("N0") + "개 요소를 찾았습니다. 현재 모델에서 분리합니다..."));

            try
            {
                using (Transaction tx = new Transaction(doc, "Auto Separate (In Place)"))
                {
                    FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                    // This path uses FailureWarningDeleter, while the copy paths use
                    // QuietFailures.
                    fho.SetFailuresPreprocessor(new FailureWarningDeleter());
                    fho.SetClearAfterRollback(true);      // 롤백 후 보류 경고/오류 잔여 제거
                    tx.SetFailureHandlingOptions(fho);

                    tx.Start();
                    RemoveElements(doc, deads, revitVersion);
                    // A rollback leaves the model as it was and reports an error. Success sets
                    // MadeCount to 1 and RemovedCount to the number of ids collected, not the
                    // number actually deleted.
                    if (tx.Commit() == TransactionStatus.RolledBack)
                    {
                        OnError?.Invoke(Lang.T("The current model could not be separated.", "현재 모델을 분리하지 못했습니다."));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke(Lang.T("Cannot modify the current model: " + ex.Message, "현재 모델을 수정할 수 없습니다: " + ex.Message));
                return;
            }

            MadeCount = 1;
            RemovedCount = deads.Count;
            OnGroupDone?.Invoke(Lang.T("Separated in place: removed " + deads.Count.ToString("N0") + " element(s). The model has not been saved.", "현재 모델에서 " + deads.Count.ToString("N0") + "개 요소를 제거했습니다. 모델은 저장하지 않았습니다."));
            OnStatusUpdate?.Invoke(Lang.T("Done. Save the model to keep the result.", "완료. 결과를 유지하려면 모델을 저장하세요."));
            OnComplete?.Invoke();
        }

        /// <summary>
        /// 원본 파일 경로. 중앙모델이면 중앙 파일 경로, 클라우드 모델이면 예외.
        /// </summary>
        private string GetOriginalPath(Document doc)
        {
            // Only a workshared model with a non-empty central path uses that path. Otherwise
            // PathName is returned, which is empty for an unsaved model and makes RunSeparation
            // report the file as unreachable.
            if (doc.IsWorkshared)
            {
                ModelPath cp = doc.GetWorksharingCentralModelPath();
                if (cp != null && !cp.Empty)
                {
                    string p = ModelPathUtils.ConvertModelPathToUserVisiblePath(cp);
                    // Cloud paths cannot be copied with File.Copy, so they throw instead of
                    // returning a path.
                    if (p.StartsWith("BIM 360://", StringComparison.OrdinalIgnoreCase)
                        || p.StartsWith("Autodesk Docs://", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(Lang.T("Failed to get the original file path for the central model. ", "중앙 모델의 원본 파일 경로를 얻지 못했습니다. ") + Lang.T("Open a locally saved file instead.", "로컬에 저장한 파일로 열어 다시 실행하세요."));
                    return p;
                }
            }
            return doc.PathName;
        }

        // ─────────────────────────────────────────────────────────────
        //  그룹 하나 처리: 원본 → 임시 사본 → 사본 편집 → 최종 저장 → 사본 삭제
        // ─────────────────────────────────────────────────────────────
        private bool SeparateOneGroup(Autodesk.Revit.ApplicationServices.Application app, int revitVersion, bool workshared,
            string sourcePath, string finalOut, ParamChoice param, HashSet<string> values, string groupName, List<string> linkedFiles)
        {
            // 임시 사본은 로컬 임시 폴더에 만든다
            string workPath = Path.Combine(Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(sourcePath) + "_sep_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".rvt");
            // The copy is named from the source stem, "_sep_" and eight characters of a new GUID,
            // so repeated groups and runs do not collide. An existing file with that name is
            // overwritten.
            File.Copy(sourcePath, workPath, true);

            Document work = null;
            try
            {
                ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(workPath);
                // Workshared sources are opened detached with worksets kept. A non-workshared copy
                // opens plainly.
                work = OpenWork(app, mp, workshared);
                if (CancelRequested) return false;

                // The same copy is cut for one group only, and the next group starts again from a
                // fresh copy of the source.
                List<ElementId> deads = CollectDeadIds(work, param, values);

                OnStatusUpdate?.Invoke(Lang.T("[Group] Removing " + deads.Count.ToString("N0") + " element(s)...", "[그룹] " + deads.Count.ToString("N0") + "개 요소 제거 중..."));
                if (deads.Count > 0)
                {
                    using (Transaction tx = new Transaction(work, "Auto Separate"))
                    {
                        FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                        fho.SetFailuresPreprocessor(new QuietFailures());
                        fho.SetClearAfterRollback(true);      // 롤백 후 보류 경고/오류 잔여 제거
                        tx.SetFailureHandlingOptions(fho);

                        tx.Start();
                        RemoveElements(work, deads, revitVersion);
                        // A rolled-back commit is only reported as a status message. The link,
                        // purge and save steps still run on the copy.
                        if (tx.Commit() == TransactionStatus.RolledBack)
                        {
                            OnStatusUpdate?.Invoke(Lang.T("Commit failed (rolled back).", "커밋 실패(롤백됨)."));
                        }
                    }
                }

                if (Settings.SeparateLinks)
                {
                    OnStatusUpdate?.Invoke(Lang.T("Separating linked models...", "연결 모델 분리 중..."));
                    // Runs once for each group, so each group also gets its own cut copy of every
                    // linked file.
                    ConvertHostLinksToFiles(app, revitVersion, work, linkedFiles, param, values, groupName);
                }

                if (Settings.DropLinks)
                {
                    OnStatusUpdate?.Invoke(Lang.T("Removing links...", "링크 제거 중..."));
                    RemoveAllLinks(work, revitVersion);
                }

                if (Settings.PurgeOnSeparate)
                {
                    OnStatusUpdate?.Invoke(Lang.T("Purging unused elements...", "미사용 요소 정리 중..."));
                    PurgeUnused(work, revitVersion);
                }

                // A cancel that arrives during link separation or purge skips the save, and no
                // output file is written for this group.
                if (CancelRequested) return false;

                SaveAs(work, finalOut, revitVersion);
                return true;
            }
            finally
            {
                // Close(false) discards the copy's in-memory state, and the temp file is then
                // deleted. Any error while deleting is ignored, so a locked temp copy can stay
                // behind.
                work?.Close(false);
                try { if (File.Exists(workPath)) File.Delete(workPath); } catch { }
            }
        }

        // ─────────────────────────────────────────────────────────────
        //  연결
        // ─────────────────────────────────────────────────────────────
        // 링크 종류가 가리키는 원본 파일의 절대 경로. 알 수 없으면 null.
        private static string LinkedPath(RevitLinkType lt)
        {
            try
            {
                // Uses the absolute path of the external reference. Any API error or empty path
                // gives null, which the caller reports as an unknown source location.
                ExternalFileReference rr = lt.GetExternalFileReference();
                ModelPath ap = rr == null ? null : rr.GetAbsolutePath();
                if (ap == null || ap.Empty) return null;
                string s = ModelPathUtils.ConvertModelPathToUserVisiblePath(ap);
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            catch { return null; }
        }

        /// <summary>
        /// 인스턴스가 배치된 링크 종류의 원본 파일 경로를 중복 없이 모은다. 쓸 수 없는 링크는 경고로 남긴다.
        /// </summary>
        private List<string> CollectLinkedFilePaths(Document doc)
        {
            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var linkIds = new HashSet<ElementId>();
            foreach (RevitLinkInstance inst in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
            {
                // Link types with no placed instance are left out, because their type ids never
                // enter this set.
                try { linkIds.Add(inst.GetTypeId()); } catch { }
            }
            foreach (RevitLinkType lt in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
            {
                if (!linkIds.Contains(lt.Id)) continue; // 종류만 있고 배치된 인스턴스가 없으면 건너뛴다
                string nm = "";
                try { nm = lt.Name; } catch { }
                string p = LinkedPath(lt);
                if (p == null) Warn(nm, Lang.T("Skipped: source location unknown.", "건너뜀: 원본 위치를 알 수 없음."));
                else if (p.StartsWith("BIM 360://", StringComparison.OrdinalIgnoreCase) || p.StartsWith("Autodesk Docs://", StringComparison.OrdinalIgnoreCase))
                    Warn(nm, Lang.T("Skipped: cloud model. Re-link to a saved file.", "건너뜀: 클라우드 모델. 저장된 파일로 다시 연결하세요."));
                else if (!File.Exists(p)) Warn(nm, Lang.T("Skipped: source file not found.", "건너뜀: 원본 파일을 찾을 수 없음."));
                else if (seen.Add(p)) list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// 그룹마다 연결 모델도 같은 기준으로 잘라 별도 파일로 저장한다.
        /// </summary>
        private void ConvertHostLinksToFiles(Autodesk.Revit.ApplicationServices.Application app, int revitVersion,
            Document work, List<string> linkedFiles, ParamChoice param, HashSet<string> values, string groupName)
        {
            // With no usable links, the note is added again for every group that reaches this
            // step.
            if (linkedFiles == null || linkedFiles.Count == 0) { linkNotes.Add(Lang.T("No linked model to separate.", "분리할 연결 모델이 없습니다.")); return; }

            foreach (string filePath in linkedFiles)
            {
                if (CancelRequested) return;
                string fname = Path.GetFileName(filePath);
                try
                {
                    string stem = Path.GetFileNameWithoutExtension(filePath);
                    // Link copies use the same naming as the host, so they sit in a folder named
                    // after the link's own file stem.
                    string outPath = ReserveUniqueOutputPath(BuildOutputPath(stem, groupName));
                    if (outPath == null)
                    {
                        Warn(fname, Lang.T("Skipped: no free output file name.", "건너뜀: 사용할 수 있는 출력 파일 이름이 없음."));
                        continue;
                    }

                    // A false result means the link was skipped and Warn already recorded why.
                    // Only produced links get the arrow status line.
                    if (!FinalizeLinkCopy(app, revitVersion, filePath, outPath, param, values, fname)) continue;
                    OnStatusUpdate?.Invoke(Lang.T("Link " + fname + " → " + Path.GetFileName(outPath), "연결 " + fname + " → " + Path.GetFileName(outPath)));
                }
                catch (Exception ex)
                {
                    Warn(fname, Lang.T("Skipped (error: " + ex.Message + ")", "건너뜀(오류: " + ex.Message + ")"));
                }
            }
        }

        // 건너뛴 연결의 경고: (이유, 이름)으로 남기고 상태로도 알린다
        private void Warn(string name, string reason)
        {
            // Stored as (reason, name), with the reason first, while the status line shows the
            // name first.
            linkWarnings.Add(new KeyValuePair<string, string>(reason, name));
            OnStatusUpdate?.Invoke("  [Link] " + name + ": " + reason);
        }

        /// <summary>
        /// 연결 원본을 임시 사본으로 복제해 그룹 기준으로 잘라낸 뒤 대상 경로에 저장한다.
        /// </summary>
        private bool FinalizeLinkCopy(Autodesk.Revit.ApplicationServices.Application app, int revitVersion,
            string filePath, string outPath, ParamChoice param, HashSet<string> values, string fname)
        {
            // The same output path was already saved in this run, so success is reported without
            // reopening the link.
            if (linkSeenProduced.Contains(outPath)) return true;

            // First check uses only what earlier groups recorded. On the first group nothing is
            // recorded yet, so this returns null and the link is opened.
            string reason = ExplainLinkSkip(filePath, values);
            if (reason != null)
            {
                Warn(fname, reason);
                return false;
            }

            string tmpPath = Path.Combine(Path.GetTempPath(),
                Path.GetFileNameWithoutExtension(filePath) + "_link_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".rvt");
            try
            {
                File.Copy(filePath, tmpPath, true);
            }
            catch (Exception ex)
            {
                Warn(fname, Lang.T("Skipped (copy failed: " + ex.Message + ")", "건너뜀(복사 실패: " + ex.Message + ")"));
                return false;
            }

            Document linkDoc = null;
            try
            {
                linkDoc = OpenLinkDocument(app, ModelPathUtils.ConvertUserVisiblePathToModelPath(tmpPath));
                // After the link's values are recorded, the check is run again. A link with no
                // element for this group is then skipped before any deletion or save, and later
                // groups skip it with no reopen.
                RecordLinked(filePath, linkDoc, param);
                reason = ExplainLinkSkip(filePath, values);
                if (reason != null)
                {
                    Warn(fname, reason);
                    return false;
                }

                List<ElementId> deads = CollectDeadIds(linkDoc, param, values);
                if (deads.Count > 0)
                {
                    using (Transaction tx = new Transaction(linkDoc, "Auto Separate (Link)"))
                    {
                        FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                        fho.SetFailuresPreprocessor(new QuietFailures());
                        fho.SetClearAfterRollback(true);
                        tx.SetFailureHandlingOptions(fho);

                        tx.Start();
                        RemoveElements(linkDoc, deads, revitVersion);
                        // Unlike the host path, a failed commit throws here. The catch then turns
                        // it into a warning, and no link copy is saved.
                        TxCheck.CommitOrThrow(tx);
                    }
                }

                if (Settings.DropLinks) RemoveAllLinks(linkDoc, revitVersion);
                if (Settings.PurgeOnSeparate) PurgeUnused(linkDoc, revitVersion);

                SaveAs(linkDoc, outPath, revitVersion);
                // Recorded only after a successful save, so a failed link is tried again for later
                // groups.
                linkSeenProduced.Add(outPath);
                return true;
            }
            catch (Exception ex)
            {
                Warn(fname, Lang.T("Skipped (link separation failed: " + ex.Message + ")", "건너뜀(연결 분리 실패: " + ex.Message + ")"));
                return false;
            }
            finally
            {
                // Close runs before the temp file is deleted, since the open document holds the
                // file.
                linkDoc?.Close(false);
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            }
        }

        // 연결 원본별로 한 번만: 값 집합(또는 제외 전용 모드에서는 제외 값 포함 여부)을 기록한다.
        private void RecordLinked(string path, Document src, ParamChoice param)
        {
            if (Settings != null && Settings.ExcludeOnly)
            {
                // Exclude-only runs record a yes/no flag per link, and no value set.
                if (!linkHasExcluded.ContainsKey(path)) linkHasExcluded[path] = ContainsExcludedValue(src);
                return;
            }
            // Values are read with the group parameter and collected whether or not they are
            // assigned to any group, skipping nested instances as the scan does.
            if (linkValueSets.ContainsKey(path)) return; // 그룹 루프에서 파일당 한 번만
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (Element e in new FilteredElementCollector(src).WhereElementIsNotElementType())
            {
                if (IsExcludedCategoryForGrouping(e)) continue; // 스캔과 동일하게 제외 종류 건너뜀
                string v = GetParamValue(e, param);
                if (v != null) set.Add(v);
            }
            linkValueSets[path] = set;
        }

        /// <summary>
        /// 연결 사본을 이 그룹에 만들지 않을 이유. 만들면 null.
        /// </summary>
        private string ExplainLinkSkip(string path, HashSet<string> values)
        {
            if (Settings != null && Settings.ExcludeOnly)
            {
                bool hit;
                // The single bar evaluates both sides, and hit is false when no entry exists. So a
                // link that was not recorded yet, or that holds an excluded value, is kept, and
                // only a link known to lack one is skipped.
                if (!linkHasExcluded.TryGetValue(path, out hit) | hit) return null;
                return Lang.T("Skipped: no excluded value in this link.", "건너뜀: 이 연결에는 제외 값이 없음.");
            }

            HashSet<string> set;
            // Without a recorded set the link is kept. A set that shares at least one value with
            // the group is kept too.
            if (!linkValueSets.TryGetValue(path, out set)) return null;
            if (values != null && values.Overlaps(set)) return null;
            // Example: group values {A, B} and link set {C} give "no element for this group". An
            // empty link set gives the "no value" reason.
            if (set.Count <= 0)
                return Lang.T("Skipped: the link has no value for this parameter.", "건너뜀: 이 연결에는 해당 파라미터 값이 없음.");
            return Lang.T("Skipped: no element for this group.", "건너뜀: 이 그룹에 해당하는 요소가 없음.");
        }

        // 문서에 제외 값을 가진 요소가 하나라도 있는지
        private bool ContainsExcludedValue(Document doc)
        {
            // Without exclude values nothing can match, so the link counts as holding none.
            if (Settings == null || Settings.ExcludeValues == null || Settings.ExcludeValues.Count == 0) return false;

            var pick = new ParamChoice
            {
                Name = Settings.ExcludeParamName,
                IsBuiltIn = Settings.ExcludeParamIsBuiltIn,
                BuiltInParameterId = Settings.ExcludeParamBip
            };
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (IsExcludedCategoryForGrouping(e)) continue;
                string v = GetParamValue(e, pick);
                // Uses the exclude parameter, which can differ from the group parameter, and stops
                // at the first match.
                if (v != null && Settings.ExcludeValues.Contains(v)) return true;
            }
            return false;
        }

        // 연결 사본은 분리(detach)해서 열기를 먼저 시도하고, 안 되면 그대로 연다
        private Document OpenLinkDocument(Autodesk.Revit.ApplicationServices.Application app, ModelPath mp)
        {
            // The link copy is first opened detached with all worksets open. If that throws for any
            // reason it is opened plainly, and a second failure propagates.
            try { return OpenWork(app, mp, true); }
            catch { }
            // Reached only when the detached open threw. An exception from this plain open goes to
            // FinalizeLinkCopy's catch.
            return OpenWork(app, mp, false);
        }

        // ─────────────────────────────────────────────────────────────
        //  삭제 대상 수집
        // ─────────────────────────────────────────────────────────────
        // 제외 값에 걸린 요소, 또는 다른 그룹에 배정된 값(설정 시 미배정 값 포함)을 가진 요소. 이 그룹의 값은 남긴다.
        private List<ElementId> CollectDeadIds(Document doc, ParamChoice selectParam, HashSet<string> excludedValues)
        {
            // Element types are checked with the same rule as instances, so a type carrying a
            // removed value is deleted too.
            var instanceIds = new List<ElementId>();
            var typeIds = new List<ElementId>();

            bool excludeUnassigned = Settings != null && Settings.ExcludeUnassigned;
            HashSet<string> assignedValues = Settings != null ? Settings.AssignedValues : null;
            ParamChoice excludeFilterParam = null;
            HashSet<string> excludeFilterValues = null;
            if (Settings != null && Settings.UseExclude && Settings.ExcludeValues != null && Settings.ExcludeValues.Count > 0)
            {
                excludeFilterParam = new ParamChoice
                {
                    Name = Settings.ExcludeParamName,
                    IsBuiltIn = Settings.ExcludeParamIsBuiltIn,
                    BuiltInParameterId = Settings.ExcludeParamBip
                };
                excludeFilterValues = Settings.ExcludeValues;
            }
            bool excludeOnly = Settings != null && Settings.ExcludeOnly;

            // Decision order: nested instances are never removed. A hit on the exclude filter
            // always removes. In exclude-only mode nothing else is removed. An empty value, or a
            // value this group keeps, is kept. Any other value is removed when some group owns it,
            // or when unassigned values are to be dropped.
            Func<Element, bool> matches = e =>
            {
                if (IsExcludedCategoryForGrouping(e)) return false;
                if (excludeFilterParam != null)
                {
                    string xv = GetParamValue(e, excludeFilterParam);
                    if (xv != null && excludeFilterValues.Contains(xv)) return true;
                }
                if (excludeOnly) return false;

                string v = GetParamValue(e, selectParam);
                if (v == null) return false;
                if (excludedValues.Contains(v)) return false;
                // Example: group keeps {L1}, assigned {L1, L2}, ExcludeUnassigned false. Here L1
                // is kept, L2 is removed, and L3 is kept. With ExcludeUnassigned true, L3 is
                // removed as well.
                if (!(assignedValues != null && assignedValues.Contains(v)) && !excludeUnassigned) return false;
                return true;
            };

            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                if (matches(e)) instanceIds.Add(e.Id);
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsElementType())
                if (matches(e)) typeIds.Add(e.Id);

            // Instance ids come before type ids in the list passed to RemoveElements.
            return instanceIds.Concat(typeIds).ToList();
        }

        // 링크 인스턴스·종류를 모두 삭제
        private void RemoveAllLinks(Document doc, int revitVersion)
        {
            var ids = new List<ElementId>();
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
                ids.Add(e.Id);
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)))
                ids.Add(e.Id);
            // With no links, no transaction is opened and no status line is sent.
            if (ids.Count == 0) return;

            using (Transaction tx = new Transaction(doc, "Remove Links"))
            {
                FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new QuietFailures());
                fho.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(fho);

                tx.Start();
                RemoveElements(doc, ids, revitVersion);
                // A failed commit throws. On the host copy path that exception ends the run
                // through Execute.
                TxCheck.CommitOrThrow(tx);
            }

            OnStatusUpdate?.Invoke(Lang.T("Removed " + ids.Count + " link element(s).", "링크 요소 " + ids.Count + "개를 제거했습니다."));
        }

        private Document OpenWork(Autodesk.Revit.ApplicationServices.Application app, ModelPath mp, bool detach)
        {
            var opts = new OpenOptions();
            if (detach)
            {
                // Detaching preserves worksets, and opening all worksets makes every workset's
                // elements visible to the collectors.
                opts.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                opts.AllowOpeningLocalByWrongUser = true;
                opts.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
            }
            // OpenQuiet is used for the open, and a null result becomes an
            // InvalidOperationException.
            Document doc = OpenQuiet.Open(app, mp, opts);
            if (doc == null)
                throw new InvalidOperationException(Lang.T("Could not open the model.", "모델을 열 수 없습니다."));
            return doc;
        }

        // 성능 어드바이저가 지적한 미사용 타입·패밀리를 최대 3회 반복 삭제
        private void PurgeUnused(Document doc, int revitVersion)
        {
            PerformanceAdviser adviser = PerformanceAdviser.GetPerformanceAdviser();
            List<PerformanceAdviserRuleId> rules = adviser.GetAllRuleIds().ToList();
            // Runs up to three passes, because deleting types in one pass can leave their families
            // unused for the next.
            for (int pass = 0; pass < 3; pass++)
            {
                var purgeable = new HashSet<ElementId>();
                var usedTypes = new HashSet<ElementId>();
                // Types in use are those referenced by any non-type element in the current state
                // of the document.
                foreach (Element u in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    ElementId t = u.GetTypeId();
                    if (t != null && t != ElementId.InvalidElementId) usedTypes.Add(t);
                }
                try
                {
                    foreach (FailureMessage fm in adviser.ExecuteRules(doc, rules))
                    {
                        try
                        {
                            foreach (ElementId id in fm.GetFailingElements())
                            {
                                Element el = doc.GetElement(id);
                                // Only types and families with no placed instance are purged; other
                                // elements the rules flag are never deleted.
                                if (el is ElementType && !usedTypes.Contains(id)) purgeable.Add(id);
                                else if (el is Family && !((Family)el).GetFamilySymbolIds().Any(usedTypes.Contains)) purgeable.Add(id);
                            }
                        }
                        catch { }
                    }
                }
                catch
                {
                    // A failure in the adviser rules ends the purge and keeps what earlier passes
                    // removed.
                    break;
                }
                if (purgeable.Count == 0) break;

                using (Transaction tx = new Transaction(doc, "Purge Unused"))
                {
                    FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new QuietFailures());
                    fho.SetClearAfterRollback(true);
                    tx.SetFailureHandlingOptions(fho);

                    tx.Start();
                    try
                    {
                        doc.Delete(purgeable.ToList());
                        TxCheck.CommitOrThrow(tx);
                        // A successful pass moves on to the next one. A failed delete or commit
                        // rolls back this pass and stops purging.
                        continue;
                    }
                    catch
                    {
                        if (tx.GetStatus() == TransactionStatus.Started) TxCheck.RollBackIfOpen(tx);
                        break;
                    }
                }
            }
        }

        // 아직 존재하는 요소만 삭제. 2020 이상은 일괄, 실패하면 하나씩
        private void RemoveElements(Document doc, List<ElementId> ids, int revitVersion)
        {
            // Ids whose element no longer exists are dropped first. Earlier deletions inside the
            // same transaction can have removed dependent elements.
            List<ElementId> existing = ids.Where(id => doc.GetElement(id) != null).ToList();
            if (existing.Count == 0) return;
            // Version 2020 and above tries a single batch delete. Older versions, or a version
            // parsed as 0, delete one at a time.
            if (revitVersion >= 2020)
            {
                DeleteBulk(doc, existing);
                return;
            }
            DeleteOneByOne(doc, existing);
        }

        private void DeleteBulk(Document doc, List<ElementId> ids)
        {
            // When the batch delete throws, the same list is retried one element at a time.
            try { doc.Delete(ids); }
            catch { DeleteOneByOne(doc, ids); }
        }

        private void DeleteOneByOne(Document doc, List<ElementId> ids)
        {
            foreach (ElementId id in ids)
            {
                try
                {
                    // Each element is checked again before deleting it, because an earlier delete
                    // in the loop may have removed it. Elements whose delete throws are left in
                    // place and skipped silently.
                    if (doc.GetElement(id) != null)
                        doc.Delete(new ElementId[] { id });
                }
                catch { }
            }
        }

        private void SaveAs(Document doc, string path, int revitVersion)
        {
            // An existing output file is overwritten. Workshared documents are saved as a new
            // central model.
            var opts = new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 };
            if (doc.IsWorkshared) opts.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
            ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
            doc.SaveAs(mp, opts);
        }

        // 같은 이름이 있으면 " (2)"부터 번호를 붙인다. 한도를 넘으면 null
        private string ReserveUniqueOutputPath(string path)
        {
            // Example: when "Tower - L1.rvt" exists, the next free name of "Tower - L1 (2).rvt" up
            // to "(999)" is returned. Null is returned when all of them are taken.
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int n = 2; n < 1000; n++)
            {
                string candidate = Path.Combine(dir, stem + " (" + n.ToString() + ")" + ext);
                if (!File.Exists(candidate)) return candidate;
            }
            return null;
        }

        private string BuildOutputPath(string stem, string groupName)
        {
            // Exclude-only output goes straight into the output folder under the source name.
            // Group output goes into a subfolder per source, which is created here when missing.
            if (Settings.ExcludeOnly)
                return Path.Combine(Settings.OutputFolder, SafeName(stem) + ".rvt");
            string folder = Path.Combine(Settings.OutputFolder, SafeName(stem));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, SafeName(stem + " - " + groupName) + ".rvt");
        }

        private static string SafeName(string name)
        {
            // Null or empty names become "Unnamed".
            if (string.IsNullOrEmpty(name)) return "Unnamed";
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            // Names longer than 80 characters are cut to 80. Two long names can then clash, which
            // leaves ReserveUniqueOutputPath to add a number.
            return name.Length <= 80 ? name : name.Substring(0, 80);
        }
    }
}
