using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FindCAD.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using QUANOVIO.Shared;

namespace QUANOVIO.FindCAD.Events
{
    /// <summary>
    /// Runs in two passes: the first opens the owning view and selects the CAD, and a second raise
    /// zooms, so the view is already active when its bounding box is read.
    /// </summary>
    public class ZoomToCADExternalEvent : IExternalEventHandler
    {
        /// <summary>
        /// 1 means the next Execute opens and selects, and 2 means it zooms. Every exit path except
        /// the handoff to the second pass resets it to 1.
        /// </summary>
        private int _step = 1;             // ✅ สเตจหลัง reload

        // ✅ จำ Id ที่จะใช้ และ “หลัง reload ค่อย resolve ด้วย doc ใหม่”
        private ElementId _cadId;
        /// <summary>
        /// Ids are kept instead of elements because both are resolved again against the document on
        /// the zoom pass.
        /// </summary>
        private ElementId _viewId;

        public CADInfo TargetCAD { get; set; }

        // 🔥 event สำหรับ raise ตัวเอง
        public ExternalEvent SelfEvent { get; set; }


        public event EventHandler<string> OnCompleted;




        public void Execute(UIApplication app)
        {
            UIDocument uiDoc = app.ActiveUIDocument;
            // With no active document or no target, any pending state is dropped, so the next
            // raise starts again at the opening pass.
            if (uiDoc == null || TargetCAD == null)
            {
                _step = 1;
                return;
            }

            Document doc = uiDoc.Document;

            try
            {
                if (_step == 1)
                {
                    // 🔥 Step 1 – เลือก CAD ก่อน (อย่าเพิ่งใช้ BoundingBox)
                    Continue(uiDoc, doc);
                }
                else
                {
                    // 🔥 Step 2 – หลัง reload (เรียกผ่าน RaiseQueued)
                    StartZoom(uiDoc, doc);    // ✅ resolve รอบใหม่
                    _step = 1;                // กลับสถานะ
                }
            }
            catch (Exception ex)
            {
                // Resetting here keeps a failure in either pass from leaving the handler stuck on
                // the zoom pass.
                _step = 1;
                ShowError(Lang.T("เกิดข้อผิดพลาด: " + ex.Message, "An error occurred: " + ex.Message));
                OnCompleted?.Invoke(this, Lang.T($"❌ {ex.Message}", $"❌ {ex.Message}"));
            }
        }


        // ✅ Step 1: หา view แล้วเปิดก่อน, เลือก CAD, แล้วอ้าง Revit event
        private void Continue(UIDocument uiDoc, Document doc)
        {
            // 🔥 ยังห้ามใช้ BoundingBox ตรงนี้
            ImportInstance cad = doc.GetElement(TargetCAD.ElementId) as ImportInstance;
            if (cad == null)
            {
                OnCompleted?.Invoke(this, Lang.T("❌ ไม่พบ CAD", "❌ CAD not found"));
                return;
            }


            // 2) หา view แล้ว "เปิดให้เลย"
            View view = ResolveTargetView(uiDoc, doc);
            if (view == null)
            {
                OnCompleted?.Invoke(this, Lang.T("❌ ไม่พบ View ที่เหมาะสม", "❌ Suitable View not found"));
                return;
            }

            // ✅ จำ Id ไว้ ใช้หลัง reload ค่อย resolve ด้วย doc ใหม่
            _cadId = cad.Id;
            _viewId = view.Id;

            // เปิด view เป้าหมายไว้ก่อน
            if (uiDoc.ActiveView == null || uiDoc.ActiveView.Id != view.Id)
                uiDoc.ActiveView = view;

            // select CAD ไว้ก่อน (หลัง reload ยัง select ได้)
            uiDoc.Selection.SetElementIds(new List<ElementId> { cad.Id });

            // ✅ ส่งคำขอ reload
            if (SelfEvent != null)
            {
                // Set before raising, so the queued call lands in the zoom branch of Execute.
                _step = 2;
                SafeEvent.RaiseQueued(SelfEvent);
            }
            else
            {
                // Without a self event, the zoom runs in this same call, right after the view
                // switch.
                StartZoom(uiDoc, doc);
            }

        }


        // ✅ Step 2: zoom หลัง reload (resolve doc ใหม่ รอบนี้ BoundingBox จะไม่ว่าง)
        private void StartZoom(UIDocument uiDoc, Document doc)
        {
            // ✅ resolve ใหม่หลัง reload
            ImportInstance cad = doc.GetElement(_cadId) as ImportInstance;
            View view = doc.GetElement(_viewId) as View;

            // Either element may have been deleted between passes, and then nothing is reported.
            if (cad == null || view == null) return;

            // ✅ สำคัญ: รีเฟรชก่อน แล้ว “อ่าน UIView ใหม่” หลัง refresh
            uiDoc.RefreshActiveView();

            // Looked up only after the refresh, so the UIView of the newly activated view can be
            // found.
            UIView uiView = uiDoc.GetOpenUIViews()
                .FirstOrDefault(v => v.ViewId == view.Id);

            // If the view is not open or the CAD has no box in it, the code below falls back to
            // ShowElements.
            if (uiView != null)
            {
                BoundingBoxXYZ bbox = cad.get_BoundingBox(view);
                if (bbox != null)
                {
                    // Pads each side by 20% of the box size, so a 100 × 50 box is framed as 140 ×
                    // 70.
                    XYZ padding = (bbox.Max - bbox.Min) * 0.2;

                    uiView.ZoomAndCenterRectangle(
                        bbox.Min - padding,
                        bbox.Max + padding
                    );

                    OnCompleted?.Invoke(this, Lang.T($"🎯 เจอ CAD '{TargetCAD.Name}' ใน View '{view.Name}' แล้ว!", $"🎯 Found CAD '{TargetCAD.Name}' in View '{view.Name}'!"));
                    return;
                }
            }

            // fallback: ยังไงก็ show ไว้
            try { uiDoc.ShowElements(cad.Id); }
            catch { uiDoc.RefreshActiveView(); }

            OnCompleted?.Invoke(this, Lang.T($"🔍 โฟกัส CAD '{TargetCAD.Name}' ที่ View '{view.Name}' แล้ว (ใช้ ShowElements)", $"🔍 CAD '{TargetCAD.Name}' focused in View '{view.Name}' (Using ShowElements)"));
        }



        /// <summary>
        /// เลือก View ที่เหมาะสมสำหรับค้นหา (เปิดขึ้นมาคอยด้วย)
        /// </summary>
        private View ResolveTargetView(UIDocument uiDoc, Document doc)
        {
            // 1) ถ้ามี OwnerViewId แล้วเป็น view ปกติ (ไม่ใช่ template) → เอา view นั้น
            if (TargetCAD.OwnerViewId != null)
            {
                View ownerView = doc.GetElement(TargetCAD.OwnerViewId) as View;
                // Templates are skipped because they cannot be opened as the active view.
                if (ownerView != null && !ownerView.IsTemplate)
                {
                    return ownerView;
                }
            }

            // 2) ถ้า OwnerView ไม่ถูกต้อง ก็ fallback เป็น ActiveView ปัจจุบัน
            return uiDoc.ActiveView;
        }

        private void ShowError(string msg)
        {
            Msg.Show(msg, Lang.T("⚠️ แจ้งเตือน", "⚠️ Alert"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }




        public string GetName() => "Zoom To CAD + Open View";
    }
}
