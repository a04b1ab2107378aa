/*
 * Searches for real geometric overlaps between selected host and linked-document elements in
 * time-sliced steps on the Revit API thread, and zooms the view to a chosen result. Start resets
 * all run state and raises the external event. Each Execute builds the work queue once, processes
 * items for up to SliceMs, then re-raises itself, pauses, or calls Finish. Each element's solids
 * come from a bounded cache, partners are found with ElementIntersectsSolidFilter, each unordered
 * pair is judged once, and IsMatch turns intersection volume into a percentage checked against the
 * options. InterferZoomHandler selects a hit's host elements and frames both elements' combined
 * box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Failures;
using CheckBoxSelection;
using QUANOVIO.FindInterfer.Models;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using Resources;

namespace QUANOVIO.FindInterfer.Events
{
    /// <summary>
    /// ExternalEvent 핸들러 (Revit API 컨텍스트).
    /// 인터페얼(간섭) 여부는 '형상이 실제로 겹치는지'로 판정한다 —
    /// 바운딩박스만 겹치는 것은 간섭이 아니다.
    ///   완전일치: 같은 범주이고 두 요소의 형상 교집합 체적 ≈ 각자 체적
    ///   부분일치: 겹침 비율(%)이 옵션의 '부분일치 범위' 안
    /// 형상 교집합은 호스트 좌표계에서 계산한다 (형상을 전혀 얻지 못하면 간섭 없음).
    /// </summary>
    public class InterferRunHandler : IExternalEventHandler
    {
        /// <summary>
        /// Time budget for one Execute call; once it is used up the handler raises its event again,
        /// so Revit can handle other work between slices.
        /// </summary>
        private const int SliceMs = 250;
        /// <summary>
        /// When the cache reaches this size it is cleared completely rather than trimmed, which
        /// bounds memory at the cost of recomputing solids.
        /// </summary>
        private const int MaxGeomCache = 3000;

        private ExternalEvent _event;
        /// <summary>진행 콜백 (Revit 스레드에서 호출됨 — UI 업데이트 시 호스트가 마샬링).</summary>
        public Action<InterferProgress> OnProgress;
        /// <summary>완료 콜백 (Revit 스레드에서 호출됨 — UI 업데이트 시 호스트가 마샬링).</summary>
        public Action<InterferResult> OnCompleted;

        /// <summary>취소 요청 플래그.</summary>
        private volatile bool _cancelRequested = false;
        /// <summary>
        /// Set by Start and cleared only by Finish; Execute ignores events while it is false.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// True only after a slice stopped for a popup pause; while set, no event is pending until
        /// Resume or Cancel raises one.
        /// </summary>
        private bool _paused = false;
        private ProgressWindow _popup;

        /// <summary>호스트 요소 ElementId (1회 수집).</summary>
        private List<ElementId> _sourceIds;
        /// <summary>연결된 문서별 요소 ElementId 풀 — 키는 BuildLinkKeys 결과.</summary>
        private Dictionary<string, List<ElementId>> _linkPools;
        /// <summary>처리 큐 (1회 구축).</summary>
        private List<QueueItem> _work;
        private InterferOptions _options;
        /// <summary>
        /// Next queue position; kept across slices and pauses so work continues where it stopped.
        /// </summary>
        private int _workIndex;
        private List<InterferHit> _hits;
        /// <summary>중복 제거 키 (요소쌍).</summary>
        private HashSet<string> _seenPairs;
        /// <summary>
        /// solid로 변환된 실물 형상 캐시 — 키: 요소 키.
        /// </summary>
        private Dictionary<string, CachedGeometry> _geomCache;
        /// <summary>검색 대상 연결 문서 목록.</summary>
        private List<LinkContext> _links;
        /// <summary>실행 시작 시각.</summary>
        private DateTime _startTime;
        /// <summary>
        /// Capture needs a Document from the API context, so it runs on the first Execute after
        /// Start rather than in Start.
        /// </summary>
        private bool _captured;

        public ExternalEvent Event
        {
            get { return _event; }
            set { _event = value; }
        }

        public bool IsRunning => _isRunning;

        internal ProgressWindow Popup
        {
            get { return _popup; }
            set { _popup = value; }
        }

        public string GetName()
        {
            return "READ-WRITE 명령 안전 처리기";
        }

        /// <summary>
        /// Each key is the host instance id, "|" and the link name; repeats get " #n" by order of
        /// appearance, e.g. two entries with id 5 and name A give "5|A" and "5|A #1". Capture
        /// rebuilds keys from a fresh link list, so selections whose keys do not match are skipped.
        /// </summary>
        internal static List<string> BuildLinkKeys(List<LinkedDocRef> list)
        {
            var names = new List<string>();
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var l in list)
            {
                var name = ElementIdHelper.GetValue(l.HostInstanceId) + "|" + l.Name;
                // On the first occurrence TryGetValue leaves n at 0, so the name gets no suffix.
                seen.TryGetValue(name, out int n);
                seen[name] = n + 1;
                names.Add(n == 0 ? name : name + " #" + n);
            }
            return names;
        }

        /// <summary>
        /// Discards any previous hits, cache and queue; null arguments become empty collections or
        /// default options.
        /// </summary>
        public void Start(List<ElementId> hostIds, Dictionary<string, List<ElementId>> linkSel, InterferOptions options)
        {
            _sourceIds = hostIds ?? new List<ElementId>();
            _linkPools = linkSel ?? new Dictionary<string, List<ElementId>>();
            _work = new List<QueueItem>();
            _paused = false;
            _options = options ?? new InterferOptions();
            _workIndex = 0;
            _hits = new List<InterferHit>();
            _seenPairs = new HashSet<string>();
            _geomCache = new Dictionary<string, CachedGeometry>();
            _links = new List<LinkContext>();
            _startTime = DateTime.Now;
            _cancelRequested = false;
            _captured = false;
            _isRunning = true;

            // No searching happens here; Execute does the work when Revit dispatches the event.
            SafeEvent.RaiseQueued(_event);
        }

        /// <summary>
        /// Only sets the flag; a running slice sees it at its next loop check. While paused no
        /// event is pending, so one is raised to let Execute reach Finish and report the run as
        /// cancelled.
        /// </summary>
        public void Cancel()
        {
            _cancelRequested = true;
            if (_paused)
            {
                _paused = false;
                SafeEvent.RaiseQueued(_event);
            }
        }

        /// <summary>일시정지 해제 — 검사를 이어서 진행(작업 목록·발견건 보존).</summary>
        public void Resume()
        {
            // Does nothing unless a pause is in effect and the run is still active.
            if (!_paused || !_isRunning) return;
            _paused = false;
            SafeEvent.RaiseQueued(_event);
        }

        /// <summary>
        /// The pause request is read from the popup; with no popup attached a run never pauses.
        /// </summary>
        private bool PauseAsked => _popup != null && _popup.IsPaused;

        public void Execute(UIApplication app)
        {
            // Ignores events that arrive after Finish.
            if (!_isRunning) return;
            Document doc = null;
            try { doc = app?.ActiveUIDocument?.Document; } catch { }
            if (doc == null) { Finish(null, Lang.T("활성 문서가 없습니다.", "선택한 보고서가 없습니다.")); return; }
            try
            {
                if (!_captured) { Capture(doc); _captured = true; }
                // A cancel from the popup goes into the same flag the loop checks.
                if (_popup != null && _popup.IsCancelled) _cancelRequested = true;

                var sw = System.Diagnostics.Stopwatch.StartNew();
                while (_workIndex < _work.Count && !_cancelRequested && !PauseAsked && sw.ElapsedMilliseconds < SliceMs)
                {
                    // A failing element is swallowed and the index still advances, so one bad
                    // element cannot stall the queue.
                    try { ProcessElement(doc, _work[_workIndex]); } catch { }
                    _workIndex++;
                }
                Report(Lang.T("바운딩박스로 추립 후 형상을 추출하여 검사 중…", "원격지 읽은 보호 경로→온보드/x"));
                // If work remains and there is no cancel, the slice either pauses or schedules the
                // next slice; otherwise the run ends with the hits found so far.
                if (!_cancelRequested && _workIndex < _work.Count)
                {
                    // Returns without raising the event, so nothing runs until Resume or Cancel
                    // raises it.
                    if (PauseAsked) { _paused = true; _popup.RequestResumeDisplay(); return; }
                    SafeEvent.RaiseQueued(_event);
                    return;
                }
                Finish(doc, null);
            }
            catch (Exception ex)
            {
                // Errors outside per-element processing, such as during Capture, end the run with
                // the message while keeping collected hits.
                Finish(doc, ex.Message);
            }
        }

        /// <summary>처리 큐 구축 — 호스트 요소, 그다음 선택된 연결 문서의 요소.</summary>
        private void Capture(Document doc)
        {
            // Host items are queued first, and queue order is processing order.
            foreach (var id in _sourceIds)
                _work.Add(new QueueItem { Link = null, ElementId = id });
            if (_linkPools.Count == 0) return;

            // Links are enumerated again and keyed by the same BuildLinkKeys logic, so keys[j]
            // belongs to refs[j].
            var refs = LinkTree.Collect(doc, null);
            var keys = BuildLinkKeys(refs);
            for (int j = 0; j < refs.Count; j++)
            {
                if (!_linkPools.TryGetValue(keys[j], out var ids) || ids == null || ids.Count == 0) continue;
                Document ld = refs[j].Document;
                // A link without a valid document or transform is skipped entirely: its selected
                // elements are neither queued nor searched as partners.
                if (ld == null || !ld.IsValidObject || refs[j].Transform == null) continue;
                // The inverse is computed once per link for probing; KeyPrefix includes the index
                // j so ids from different links never produce the same element key.
                var link = new LinkContext
                {
                    Document = ld,
                    Transform = refs[j].Transform,
                    InverseTransform = refs[j].Transform.Inverse,
                    LinkInstanceId = ElementIdHelper.GetValue(refs[j].HostInstanceId),
                    KeyPrefix = Strings.abw() + j,
                    ElementIds = ids
                };
                _links.Add(link);
                foreach (var id in ids)
                    _work.Add(new QueueItem { Link = link, ElementId = id });
            }
        }

        /// <summary>
        /// Each queued element is tested against the host pool and against every link pool,
        /// including the document it came from.
        /// </summary>
        private void ProcessElement(Document doc, QueueItem item)
        {
            Document srcDoc = item.Link != null ? item.Link.Document : doc;
            Element el = srcDoc.GetElement(item.ElementId);
            if (el == null || !el.IsValidObject) return;
            if (el is RevitLinkInstance || el is ImportInstance) return;

            // The key joins a document prefix, a separator and the id value, so the same id in two
            // documents gives two keys; it is used for both the geometry cache and pair
            // de-duplication.
            string key = (item.Link != null ? item.Link.KeyPrefix : Strings.abX()) + Strings.cE() + ElementIdHelper.GetValue(item.ElementId);
            // Linked solids are transformed into host coordinates, so every cached solid shares
            // one frame.
            CachedGeometry geom = GetGeometry(el, item.Link != null ? item.Link.Transform : null, key);
            // Elements with no solid volume, including those without geometry, take part in no
            // comparison.
            if (geom.Volume <= 0) return;

            if (_sourceIds.Count > 0)
                CheckAgainst(doc, null, _sourceIds, item, srcDoc, el, key, geom);
            foreach (var link in _links)
                CheckAgainst(link.Document, link, link.ElementIds, item, srcDoc, el, key, geom);
        }

        /// <summary>
        /// Gathers partner ids from all solids into one set first, so a partner hit by several
        /// solids is evaluated only once.
        /// </summary>
        private void CheckAgainst(Document targetDoc, LinkContext link, List<ElementId> pool, QueueItem item,
            Document srcDoc, Element el, string key, CachedGeometry geom)
        {
            var found = new HashSet<long>();
            foreach (Solid s in geom.Solids)
            {
                // The filter runs in the target document's coordinates, so for a linked target the
                // host-frame solid is mapped back with the inverse transform; host targets use the
                // cached solid directly.
                Solid probe = s;
                if (link != null)
                {
                    try { probe = SolidUtils.CreateTransformed(s, link.InverseTransform); }
                    catch { continue; }
                }
                try
                {
                    // Restricting the collector to the pool means only selected elements in the
                    // target can be partners; a failed query just skips this solid.
                    foreach (ElementId id in new FilteredElementCollector(targetDoc, pool)
                        .WherePasses(new ElementIntersectsSolidFilter(probe)).ToElementIds())
                        found.Add(ElementIdHelper.GetValue(id));
                }
                catch { }
            }

            string prefix = link != null ? link.KeyPrefix : Strings.abX();
            foreach (long other in found)
            {
                string otherKey = prefix + Strings.cE() + other;
                // Skips the element finding itself in its own document.
                if (otherKey == key) continue;
                // Ordering the two keys ordinally makes A|B and B|A the same string; the pair is
                // recorded before the category and match checks, so a rejected pair is not retried
                // from the other element's side.
                string pair = string.CompareOrdinal(key, otherKey) < 0 ? key + "|" + otherKey : otherKey + "|" + key;
                if (!_seenPairs.Add(pair)) continue;

                Element w = targetDoc.GetElement(ElementIdHelper.Create(other));
                if (w == null || !w.IsValidObject || w is RevitLinkInstance || w is ImportInstance) continue;
                if (_options.SameCategoryOnly && CategoryKey(el) != CategoryKey(w)) continue;

                // Partner geometry uses its own link's transform and is cached under its key, so
                // it is reused when that element's own queue item is processed.
                CachedGeometry otherGeom = GetGeometry(w, link != null ? link.Transform : null, otherKey);
                if (IsMatch(el, geom, w, otherGeom, out double pct, out bool exact))
                {
                    _hits.Add(new InterferHit
                    {
                        First = MakeItem(srcDoc, el, item.Link != null, item.Link != null ? item.Link.LinkInstanceId : 0L),
                        Second = MakeItem(targetDoc, w, link != null, link != null ? link.LinkInstanceId : 0L),
                        Percent = pct,
                        IsExact = exact
                    });
                }
            }
        }

        /// <summary>
        /// Example: volumes 10 and 4 with intersection 4 give pa 40, pb 100 and pct 40, not exact,
        /// so the hit depends on PartialMatch and 40 lying in the range. Exact needs the same
        /// category and both ratios at least 99.9.
        /// </summary>
        private bool IsMatch(Element a, CachedGeometry ga, Element b, CachedGeometry gb, out double pct, out bool exact)
        {
            pct = 0;
            exact = false;
            // ga.Volume is already positive because ProcessElement returns early otherwise, so
            // both divisions are defined.
            if (gb.Volume <= 0) return false;
            double inter = SolidGeometry.IntersectionVolume(ga.Solids, gb.Solids);
            if (inter <= 0) return false;
            // Clamping to 100 absorbs numeric overshoot of the intersection volume.
            double pa = Math.Min(100.0, inter / ga.Volume * 100.0);
            double pb = Math.Min(100.0, inter / gb.Volume * 100.0);
            pct = Math.Min(pa, pb);
            exact = CategoryKey(a) == CategoryKey(b) && pa >= 99.9 && pb >= 99.9;
            // An exact overlap is decided by ExactMatch alone, never by the percentage range.
            if (exact) return _options.ExactMatch;
            if (!_options.PartialMatch) return false;
            // Both range bounds are inclusive.
            return pct >= _options.MinPercent && pct <= _options.MaxPercent;
        }

        private CachedGeometry GetGeometry(Element el, Transform tr, string key)
        {
            if (_geomCache.TryGetValue(key, out var cached)) return cached;
            // Solids already handed to callers stay usable after the clear because callers hold
            // their own references.
            if (_geomCache.Count >= MaxGeomCache) _geomCache.Clear();
            List<Solid> solids = SolidGeometry.CollectSolids(el, tr);
            cached = new CachedGeometry { Solids = solids, Volume = SolidGeometry.TotalVolume(solids) };
            _geomCache[key] = cached;
            return cached;
        }

        /// <summary>
        /// Missing categories and lookup failures both give 0, so two uncategorized elements count
        /// as the same category.
        /// </summary>
        private static int CategoryKey(Element el)
        {
            try
            {
                if (el.Category == null) return 0;
                return (int)ElementIdHelper.GetValue(el.Category.Id);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Each lookup is wrapped separately, so a failing property leaves an empty string instead
        /// of losing the hit.
        /// </summary>
        private static InterferItem MakeItem(Document doc, Element el, bool linked, long linkInstanceId)
        {
            string path = string.Empty;
            // A detached document has no path, and its title then comes from doc.Title.
            try { path = !doc.IsDetached ? (doc.PathName ?? string.Empty) : string.Empty; } catch { }
            string title = string.IsNullOrEmpty(path) ? doc.Title : Path.GetFileName(path);

            string famType = string.Empty;
            try
            {
                var type = doc.GetElement(el.GetTypeId()) as ElementType;
                if (type != null)
                {
                    string fam = string.Empty;
                    try { fam = type.FamilyName; } catch { }
                    // Family and type are joined when the family name is known; otherwise only the
                    // type name is used.
                    famType = string.IsNullOrWhiteSpace(fam) ? type.Name : fam + Strings.cM() + type.Name;
                }
            }
            catch { }

            string name = string.Empty;
            try { name = el.Name ?? string.Empty; } catch { }

            return new InterferItem
            {
                Id = ElementIdHelper.GetValue(el.Id),
                Category = el.Category != null ? el.Category.Name : Lang.T(Strings.abx(), Strings.abY()),
                FamilyType = string.IsNullOrEmpty(famType) ? name : famType,
                Name = name,
                CategoryId = CategoryKey(el),
                IsLinked = linked,
                LinkInstanceId = linkInstanceId,
                DocTitle = title,
                DocPath = path
            };
        }

        /// <summary>
        /// Done counts processed queue items, Total is the queue length, Found is hits so far.
        /// </summary>
        private void Report(string phase)
        {
            var p = new InterferProgress
            {
                Done = _workIndex,
                Total = _work != null ? _work.Count : 0,
                Found = _hits != null ? _hits.Count : 0,
                Phase = phase
            };
            try { OnProgress?.Invoke(p); } catch { }
        }

        private void Finish(Document doc, string error)
        {
            // Cleared before the callback, so IsRunning is already false inside OnCompleted.
            _isRunning = false;
            var res = new InterferResult
            {
                Hits = _hits ?? new List<InterferHit>(),
                Cancelled = _cancelRequested,
                Elapsed = DateTime.Now - _startTime,
                Error = error
            };
            try { if (doc != null) res.DocTitle = doc.Title; } catch { }
            // Only the solid cache is released; other run state stays until the next Start.
            _geomCache = null;
            try { OnCompleted?.Invoke(res); } catch { }
        }

        private class CachedGeometry
        {
            public List<Solid> Solids;
            public double Volume;
        }

        /// <summary>
        /// Per-link data shared by every queue item and probe for that link.
        /// </summary>
        private class LinkContext
        {
            public Document Document;
            public Transform Transform;
            public Transform InverseTransform;
            public long LinkInstanceId;
            public string KeyPrefix;
            public List<ElementId> ElementIds;
        }

        /// <summary>처리 큐 항목: 연결 문서(호스트면 null) + 대상 요소.</summary>
        private struct QueueItem
        {
            public LinkContext Link;
            public ElementId ElementId;
        }
    }

    /// <summary>3D 검사 결과 확대 탐색 이벤트 핸들러 (Revit API 컨텍스트).</summary>
    public class InterferZoomHandler : IExternalEventHandler
    {
        public InterferHit Target { get; set; }

        /// <summary>상태 메시지 콜백.</summary>
        public Action<string> OnMessage;

        public string GetName()
        {
            return "검사 결과 확대 처리기";
        }

        /// <summary>
        /// Host elements are collected for selection and box; linked elements only widen the box,
        /// since their ids are not valid in the host document.
        /// </summary>
        public void Execute(UIApplication app)
        {
            var hit = Target;
            if (hit == null) return;
            UIDocument uidoc = null;
            try { uidoc = app.ActiveUIDocument; } catch { }
            if (uidoc == null || uidoc.Document == null) return;
            var doc = uidoc.Document;

            var ids = new List<ElementId>();
            XYZ min = null, max = null;

            foreach (var it in new[] { hit.First, hit.Second })
            {
                if (it == null) continue;
                if (!it.IsLinked)
                {
                    var id = ElementIdHelper.Create(it.Id);
                    Element e = doc.GetElement(id);
                    if (e != null) { ids.Add(id); Add(e.get_BoundingBox(null), null, ref min, ref max); }
                }
                else
                {
                    Document ld = null;
                    Transform tr = null;
                    try
                    {
                        // The linked document is matched by link instance id; when the item stored
                        // a path, the path must also match case-insensitively, otherwise the first
                        // non-nested link is taken.
                        foreach (var lr in LinkTree.Collect(doc, null))
                        {
                            if (ElementIdHelper.GetValue(lr.HostInstanceId) != it.LinkInstanceId || lr.Document == null) continue;
                            string p = null;
                            try { p = lr.Document.PathName; } catch { }
                            bool match = !string.IsNullOrEmpty(it.DocPath)
                                ? string.Equals(p, it.DocPath, StringComparison.OrdinalIgnoreCase)
                                : !lr.IsNested;
                            if (!match) continue;
                            ld = lr.Document; tr = lr.Transform;
                            break;
                        }
                    }
                    catch { }
                    if (ld != null)
                    {
                        Element e = ld.GetElement(ElementIdHelper.Create(it.Id));
                        if (e != null) Add(e.get_BoundingBox(null), tr, ref min, ref max);
                    }
                }
            }

            // Stops with a message when neither element could be found.
            if (ids.Count == 0 && min == null) { OnMessage?.Invoke(Lang.T("문서 정보를 표시할 수 없습니다.", "문서 쪽 창틀을 전송할 수 없습니다.")); return; }

            try
            {
                if (ids.Count > 0)
                {
                    // Only host elements can be selected and shown this way.
                    uidoc.Selection.SetElementIds(ids);
                    uidoc.ShowElements(ids);
                }
                if (min != null && max != null)
                {
                    // Zooming needs the open UIView of the active view; if none is found, only
                    // selection and the message happen.
                    UIView view = uidoc.GetOpenUIViews()
                        .FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);
                    if (view != null)
                    {
                        // Padding is 15% of the box diagonal but at least 1 unit: a diagonal of 20
                        // gives 3 on every side, a diagonal of 4 gives 1.
                        double pad = Math.Max(1.0, (max - min).GetLength() * 0.15);
                        view.ZoomAndCenterRectangle(
                            new XYZ(min.X - pad, min.Y - pad, min.Z - pad),
                            new XYZ(max.X + pad, max.Y + pad, max.Z + pad));
                    }
                }
                OnMessage?.Invoke(string.Format(Lang.T("'{0}' × '{1}' 확인하고 계십니다.", "'{0}' × '{1}' 확인하고 계십니다."),
                    hit.First != null ? hit.First.Label : "", hit.Second != null ? hit.Second.Label : ""));
            }
            catch (Exception ex)
            {
                OnMessage?.Invoke(Lang.T("실행 오류: ", "실행 화면: ") + ex.Message);
            }
        }

        /// <summary>
        /// Maps the box's two corners through the box transform, then the link transform, and
        /// widens the running min and max; the first point sets both.
        /// </summary>
        private static void Add(BoundingBoxXYZ bb, Transform tr, ref XYZ min, ref XYZ max)
        {
            if (bb == null) return;
            var pts = new List<XYZ>
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
            };
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                if (bb.Transform != null) p = bb.Transform.OfPoint(p);
                if (tr != null) p = tr.OfPoint(p);
                if (min == null) { min = p; max = p; }
                else
                {
                    min = new XYZ(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
                    max = new XYZ(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
                }
            }
        }
    }
}
