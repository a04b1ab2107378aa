/*
 * Applies one visibility or override operation to CAD layer categories in the active Revit view,
 * then reads the layers again and pushes them to the owning window. A caller sets Operation and
 * the category lists before raising the event. Execute then routes Refresh to a plain read,
 * HalftonePick to an interactive pick, and every other operation into one transaction through
 * ApplyOperation. SetCatHidden and ExecuteCore share a failure counter, so refused hide changes on
 * a templated view can be reported after commit. All window updates go through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using QUANOVIO.Shared;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
namespace QUANOVIO.CADOnOff
{
    public class CadLayerVisibilityHandler : IExternalEventHandler
    {
        public enum OperationType { Hide, Isolate, ShowAll, Refresh, HalftonePick, Override }
        public OperationType Operation { get; set; } = OperationType.Refresh;
        /// <summary>
        /// Categories the operation acts on: hidden by Hide, kept visible by Isolate, restyled by
        /// Override.
        /// </summary>
        public List<ElementId> TargetCategoryIds { get; set; } = new List<ElementId>();
        /// <summary>
        /// The full layer set, which Isolate hides first and ShowAll reveals.
        /// </summary>
        public List<ElementId> AllCategoryIds { get; set; } = new List<ElementId>();
        public CadOnOffWindow OwnerWindow { get; set; }

        /// <summary>
        /// Read only by Override. OvClearAll wins over the three Set flags, and each Set flag
        /// decides whether its paired value is applied.
        /// </summary>
        public bool OvClearAll { get; set; }
        public bool OvSetColor { get; set; }
        public Color OvColor { get; set; }
        public bool OvSetWeight { get; set; }
        public int OvWeight { get; set; }
        public bool OvSetPattern { get; set; }
        public ElementId OvPatternId { get; set; }

        public void Execute(UIApplication app)
        {
            // Any exception from the operation becomes a status message. The inner catch drops a
            // failure to reach the window, so Execute itself never throws.
            try { ExecuteCore(app); }
            catch (Exception ex)
            {
                try { OwnerWindow?.Dispatcher.Invoke(() => OwnerWindow.ShowStatusPublic(Lang.T("CAD 편집 실패: " + ex.Message, "Failed to edit CAD: " + ex.Message))); }
                catch { }
            }
        }
        private void ExecuteCore(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc==null) return;
            var view = uidoc.ActiveView;
            if (view==null) return;

            // Refresh only reads layer states, so it needs no transaction and no override
            // permission check.
            if (Operation==OperationType.Refresh)
            {
                var items = CadLayerReader.ReadLayers(uidoc);
                OwnerWindow?.Dispatcher.Invoke(() => OwnerWindow.SetData(items, view.Name));
                return;
            }
            if (Operation==OperationType.HalftonePick) { DoHalftonePick(uidoc, view); return; }

            // Checked before a transaction opens, so an unsupported view leaves the document
            // untouched.
            if (!view.AreGraphicsOverridesAllowed())
            { Msg.Notify(Lang.T("이 뷰에서는 CAD 편집이 허용되지 않습니다. 3D 뷰에서 실행해 주세요.", "CAD editing is not allowed in this view. Please run from a 3D view."), "CAD", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            using (var tx=new Transaction(uidoc.Document, TxLabel()))
            {
                tx.Start();
                // Reset on every run so the template warning reflects only the changes made by
                // this operation.
                _categoryHideFailures=0;

                ApplyOperation(view);
                TxCheck.CommitOrThrow(tx);
            }            
            // 카테고리 숨김이 View Template에 잠겨 있으면 Revit에 throw 없이 무시된다.
            bool hasTemplate=view.ViewTemplateId!=null && view.ViewTemplateId!=ElementId.InvalidElementId;
            if (_categoryHideFailures>0 && hasTemplate && OwnerWindow!=null)
            {
                try
                {
                    OwnerWindow.Dispatcher.Invoke(() =>
                        Msg.Notify(OwnerWindow, Lang.T(
                            "⚠️ 이 뷰에는 '뷰 템플릿'이 적용되어 있습니다. 카테고리 숨김은 뷰 템플릿 정책을 따르므로 변경이 반영되지 않았을 수 있습니다. " +
                            "뷰 속성에서 뷰 템플릿을 '<없음>'으로 바꾸거나, 뷰 템플릿의 해당 카테고리 숨김 설정을 해제한 뒤 다시 시도하세요.",
                            "This view has a View Template applied. Category hiding follows the View Template, so the change may not apply. " +
                            "Set the view's View Template to <None>, or unhide the category in the View Template, then retry."), "CAD"));
                }
                catch { }
            }
            // Reading again after commit shows the window the states that actually took effect,
            // including hide changes the template refused.
            var resultItems = CadLayerReader.ReadLayers(uidoc);
            OwnerWindow?.Dispatcher.Invoke(() => OwnerWindow.SetData(resultItems, view.Name));
        }
        public string GetName() => "CAD Layer Visibility Handler";

        private void DoHalftonePick(UIDocument uidoc, View view)
        {
            Document doc=uidoc.Document;
            // ShowAfterPick is called on every exit path (not allowed, cancel, other pick error
            // and normal finish) so the window always comes back.
            if (!view.AreGraphicsOverridesAllowed())
            {
                Msg.Notify(Lang.T("이 뷰에서는 CAD 편집이 허용되지 않습니다. 3D 뷰에서 실행해 주세요.", "CAD editing is not allowed in this view. Please run from a 3D view."), "CAD", MessageBoxButton.OK, MessageBoxImage.Warning);
                OwnerWindow?.Dispatcher.Invoke(() => OwnerWindow.ShowAfterPick());
                return;
            }

            IList<Reference> refs;
            try { refs=uidoc.Selection.PickObjects(ObjectType.Element, new ImportInstanceFilter(), Lang.T("DWG(CAD) 파일을 선택하세요 (여러 개 가능)", "Select DWG (CAD) files (multiple allowed)")); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { OwnerWindow?.Dispatcher.Invoke(() => OwnerWindow.ShowAfterPick()); return; }
            catch { OwnerWindow?.Dispatcher.Invoke(() => OwnerWindow.ShowAfterPick()); return; }
            // With an empty selection no transaction opens, but the layer list is still refreshed
            // below.
            if (refs!=null&&refs.Count>0)
            {
                using (var tx=new Transaction(doc, Lang.T("CAD 파일 하프톤 토글", "Toggle CAD Files Halftone")))
                {
                    tx.Start();
                    foreach (var r in refs)
                    {
                        try
                        {
                            var imp=doc.GetElement(r) as ImportInstance;
                            if (imp==null) continue;
                            // Each picked instance flips its own halftone flag. Picking one
                            // halftoned and one normal instance swaps their states rather than
                            // making them match.
                            var ogs=view.GetElementOverrides(imp.Id)??new OverrideGraphicSettings();
                            // Only the halftone flag changes; the element's other overrides carry
                            // over.
                            ogs.SetHalftone(!ogs.Halftone);
                            view.SetElementOverrides(imp.Id, ogs);
                        }
                        catch {}
                    }
                    TxCheck.CommitOrThrow(tx);
                }
            }
            var items=CadLayerReader.ReadLayers(uidoc);
            OwnerWindow?.Dispatcher.Invoke(() => { OwnerWindow.ShowAfterPick(); OwnerWindow.SetData(items, view.Name); });
        }
        private class ImportInstanceFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) { return e is ImportInstance; }
            /// <summary>
            /// Returning false here limits picking to whole import instances, never faces or edges
            /// inside them.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }
        private void ApplyOperation(View view)
        {
            switch (Operation)
            {
                case OperationType.Hide:
                    foreach (var id in TargetCategoryIds) SetCatHidden(view, id, true);
                    break;
                case OperationType.Isolate:
                    // Order matters: hide everything, then unhide the targets. Example: All
                    // {A,B,C} and Target {B} leaves only B visible, and then B's parent is
                    // unhidden. Reversing the loops would leave B hidden.
                    foreach (var id in AllCategoryIds) SetCatHidden(view, id, true);
                    foreach (var id in TargetCategoryIds) SetCatHidden(view, id, false);
                    // 서브 카테고리의 숨김은 상위 카테고리가 가리는 걸 못 뚫고,
                    // 상위를 숨기면 하위가 따라사라진다. 상위도 켜야 서브가 실제로 뜬다.
                    LiftParentCategories(view, TargetCategoryIds);
                    break;
                case OperationType.ShowAll:
                    foreach (var id in AllCategoryIds) SetCatHidden(view, id, false);
                    // 서브 카테고리까지 모두 켜는데 상위만 숨겨져 있으면 그대로 보이지 않는다.
                    LiftParentCategories(view, AllCategoryIds);
                    break;
                case OperationType.Override:
                    foreach (var id in TargetCategoryIds)
                    {
                        try {
                            if (OvClearAll)
                            {

                                // Clearing writes empty settings, which drops every category
                                // override, including ones this dialog cannot set.
                                view.SetCategoryOverrides(id, new OverrideGraphicSettings());
                            }
                            else
                            {
                                // Starts from the current overrides, so properties whose Set flag
                                // is off keep their earlier values.
                                var ogs = view.GetCategoryOverrides(id) ?? new OverrideGraphicSettings();
                                if (OvSetColor) ogs.SetProjectionLineColor(OvColor);
                                if (OvSetWeight) ogs.SetProjectionLineWeight(OvWeight);
                                if (OvSetPattern) ogs.SetProjectionLinePatternId(OvPatternId);
                                view.SetCategoryOverrides(id, ogs);
                            }
                        } catch { }
                    }
                    break;
                case OperationType.Refresh:
                case OperationType.HalftonePick:
                default: break;
            }
        }
        /// <summary>
        /// Incremented by SetCatHidden during ApplyOperation and read by ExecuteCore after commit.
        /// </summary>
        int _categoryHideFailures;

        private void SetCatHidden(View view, ElementId id, bool hidden)
        {
            try
            {
                // Categories that cannot be hidden, or are already in the wanted state, return
                // early and are not counted as failures.
                if (!view.CanCategoryBeHidden(id)) return;
                if (view.GetCategoryHidden(id) == hidden) return;
                view.SetCategoryHidden(id, hidden);
                // 값이 그대로면 사용자가 방금 시도한 상태 변경이 실제로 먹지 않은 것(템플릿 잠금 등)
                if (view.GetCategoryHidden(id) != hidden) _categoryHideFailures++;
            }
            catch { }
        }

        /// <summary>
        /// 레이어(서브 카테고리)는 부모 카테고리의 표시 상태를 공유한다. 표시만 바꾸면
        /// 부모가 숨겨져 있을 때 화면에는 그대로 안 보이므로, 필요한 부모들의 숨김을 해제한다.
        /// </summary>
        private void LiftParentCategories(View view, IEnumerable<ElementId> changedIds)
        {
            var doc=view.Document;
            // Keyed by the numeric id value, so a parent shared by many subcategories is unhidden
            // only once per call.
            var lifted=new HashSet<long>();
            foreach (var id in changedIds ?? new List<ElementId>())
            {
                try
                {
                    var cat=Category.GetCategory(doc, id);
                    var parent=cat?.Parent;
                    // Top-level categories have no parent and need nothing lifted.
                    if (parent==null) continue;
                    if (!lifted.Add(QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(parent.Id))) continue;
                    // Going through SetCatHidden means a parent that refuses to unhide also adds
                    // to the template-failure count.
                    SetCatHidden(view, parent.Id, false);
                }
                catch { }
            }
        }

        /// <summary>
        /// Label for the undo entry. Refresh and HalftonePick return before this transaction opens,
        /// so the "CAD" default never applies to them.
        /// </summary>
        string TxLabel()
        {
            switch (Operation)
            {
                case OperationType.Hide: return Lang.T("CAD 레이어 숨김", "Hide CAD Layers");
                case OperationType.Isolate: return Lang.T("CAD 레이어 분리", "Isolate CAD Layers");
                case OperationType.ShowAll: return Lang.T("CAD 레이어 보이기", "Show All CAD Layers");
                case OperationType.Override: return Lang.T("CAD 레이어 오버라이드", "CAD Layer Override");
                default: return "CAD";
            }
        }
    }
}
