/*
 * Runs inside Revit's API context when the external event fires, and picks one of three jobs from
 * Action: recognizing selected walls, collecting host and link levels, or running the attach.
 * Results go back only through the callback delegates, and any callback left null is skipped.
 * WallIds carries the recognized walls from a PickWalls run to a later attach run. Action and
 * Options must be set before the event is raised. Exceptions thrown while a job runs are turned
 * into an error outcome on OnRun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoAttach
{
    /// <summary>
    /// 자동부착 ExternalEvent 핸들러.
    /// - 선택됨: 선택 인식 + 라벨 갱신만 (Document API 쓰기 금지).
    /// </summary>
    public class AttachEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Any value other than PickWalls or CollectLinks falls through to the attach run.
        /// </summary>
        public AttachAction Action;                 // 실행 대상 작업
        public AttachOptions Options;               // HostMark 옵션 등

        /// <summary>
        /// Invoked before PickObjects; OnRequestShow runs in a finally block, so the panel returns
        /// even when picking throws or is cancelled.
        /// </summary>
        public System.Action OnRequestHide;         // 선택 패널 숨김
        public System.Action OnRequestShow;         // 선택 패널 복원
        /// <summary>
        /// The note is null on success and "Cancelled" when a pick ends with zero walls.
        /// </summary>
        public System.Action<int, string> OnSelected;    // (count, note)
        public System.Action<RunOutcome> OnRun;          // 벽 부착 실행 결과
        public System.Action<List<LevelChoice>, List<AttachLinkInfo>> OnLinksCollected; // CollectLinks 결과

        // 선택된 벽 (인식된 벽).
        public List<ElementId> WallIds = new List<ElementId>();

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                if (uidoc == null) return;
                Document doc = uidoc.Document;

                // ---- 선택 액션 ----
                if (Action == AttachAction.PickWalls)
                {
                    // The existing selection is checked first, and interactive picking happens
                    // only when it holds no walls.
                    var ids = uidoc.Selection.GetElementIds();
                    List<Wall> wallsNow = ids
                        .Select(doc.GetElement)
                        .OfType<Wall>()
                        .ToList();

                    // Non-wall elements are dropped, so a selection of 3 walls and 2 doors reports
                    // a count of 3.
                    if (wallsNow.Count > 0)
                    {
                        // ✅ 선택됨 유지
                        WallIds = wallsNow.Select(w => w.Id).ToList();
                        OnSelected?.Invoke(wallsNow.Count, null);
                        return;
                    }

                    // ✅ 현재 선택된 벽이 없을 때만 직접 선택
                    OnRequestHide?.Invoke();
                    bool cancelled = false;
                    try
                    {
                        // Esc makes PickObjects throw OperationCanceledException, and the filter
                        // accepts whole Wall elements only.
                        var refs = uidoc.Selection.PickObjects(
                            ObjectType.Element, new WallSelectionFilter2(),
                            Lang.T("부착할 벽들을 선택하세요", "Select walls to attach marks"));
                        // A null result becomes an empty list, so WallIds is never null after a
                        // pick.
                        WallIds = refs?.Select(r => r.ElementId).ToList() ?? new List<ElementId>();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { cancelled = true; }
                    catch { }
                    finally { OnRequestShow?.Invoke(); }

                    // WallIds keeps any ids from an earlier run here, because the assignment above
                    // never ran.
                    if (cancelled)
                    {
                        // 사용자 Esc: 기존 선택 유지한 채 현재 개수 표시 (오류 아님)
                        OnSelected?.Invoke(WallIds.Count, null);
                        return;
                    }

                    OnSelected?.Invoke(WallIds.Count,
                        WallIds.Count == 0 ? Lang.T("선택 없음", "Cancelled") : null);
                    return;
                }

                // ---- 레벨/링크 목록 수집 ----
                if (Action == AttachAction.CollectLinks)
                {
                    CollectLevelsAndLinks(doc, out List<LevelChoice> cLevels, out List<AttachLinkInfo> cLinks);
                    OnLinksCollected?.Invoke(cLevels, cLinks);
                    return;
                }

                // ---- 부착 실행 (Transaction 내부에서만 Document 쓰기) ----
                List<Wall> walls = ResolveWalls(uidoc, doc);
                // An empty result is reported as an error outcome instead of being passed to the
                // service.
                if (walls.Count == 0)
                {
                    OnRun?.Invoke(new RunOutcome { Error = Lang.T("선택된 벽이 없습니다.", "No walls selected.") });
                    return;
                }

                var outcome = WallAttachService.Run(doc, walls, Options);
                OnRun?.Invoke(outcome);
            }
            catch (Exception ex)
            {
                OnRun?.Invoke(new RunOutcome { Error = Lang.T("자동부착 오류: ", "Auto attach error: ") + ex.Message });
            }
        }

        /// <summary>
        /// Ids whose elements were deleted since picking resolve to null and are dropped by OfType.
        /// An empty result then falls back to the walls in the current selection.
        /// </summary>
        private List<Wall> ResolveWalls(UIDocument uidoc, Document doc)
        {
            var walls = WallIds.Select(doc.GetElement).OfType<Wall>().ToList();
            if (walls.Count == 0)
            {
                // 지연 선택 폴백: 현재 선택된 벽에서 바로 추출
                var selIds = uidoc.Selection.GetElementIds();
                walls = selIds.Select(doc.GetElement).OfType<Wall>().ToList();
            }
            return walls;
        }

        /// <summary>문서 호스트 레벨 + 열려있는 모든 RevitLinkInstance 연결의 레벨을 수집.
        /// 링크 레벨은 호스트 좌표계 기준 높이(ft)로 변환(Transform.OfPoint).</summary>
        public static void CollectLevelsAndLinks(Document doc, out List<LevelChoice> hostLevels, out List<AttachLinkInfo> links)
        {
            hostLevels = new List<LevelChoice>();
            links = new List<AttachLinkInfo>();
            // A null document, such as when no project is open, yields two empty lists.
            if (doc == null) return;

            foreach (Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation))
                hostLevels.Add(new LevelChoice { Name = lv.Name, ElevFt = lv.Elevation, IsLink = false });

            // Links are de-duplicated by type, so a second instance of the same link adds nothing,
            // and only the first instance's transform is used.
            var seenTypes = new HashSet<ElementId>();
            foreach (RevitLinkInstance li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document ld = null;
                // Unloaded links give no document or throw, and are skipped.
                try { ld = li.GetLinkDocument(); } catch { }
                if (ld == null) continue;

                ElementId typeId = li.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId) continue;
                if (!seenTypes.Add(typeId)) continue; // 같은 타입 중복 방지

                Transform tr = li.GetTotalTransform();
                // The instance name is used when the link document's title is empty.
                var info = new AttachLinkInfo { Id = typeId, Name = string.IsNullOrEmpty(ld.Title) ? li.Name : ld.Title };

                foreach (Level lv in new FilteredElementCollector(ld).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation))
                {
                    // Only Z of the transformed point is kept; for a link moved 10 ft up, a level
                    // at 12 ft becomes 22 ft.
                    double z = tr.OfPoint(new XYZ(0, 0, lv.Elevation)).Z;
                    info.Levels.Add(new LevelChoice { Name = lv.Name, ElevFt = z, IsLink = true, LinkName = info.Name });
                }
                links.Add(info);
            }
        }

        private class WallSelectionFilter2 : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Wall;
            /// <summary>
            /// Returning false blocks picking of sub-element references such as faces or edges.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        public string GetName() => Lang.T("자동부착 선택인식", "Auto Attach Selection");
    }
}
