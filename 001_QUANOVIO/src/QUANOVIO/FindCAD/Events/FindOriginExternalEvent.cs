using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FindCAD.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.FindCAD.Events
{
    /// <summary>
    /// CAD objesinin koordinat orijinini bulur ve işaretçi geometrisi çizer.
    /// Önceki çizimlerden kalan orijin gruplarını da temizler.
    /// </summary>
    public class FindOriginExternalEvent : IExternalEventHandler
    {
        #region Alanlar & Özellikler

        private CADInfo? _targetCAD;
        public CADInfo? TargetCAD 
        { 
            get => _targetCAD; 
            set => _targetCAD = value; 
        }

        private EventHandler<string>? _onCompleted;

        private const string GROUP_PREFIX = "QUANOVIO_CAD_ORIGIN";  // Grup adının başlangıcı

        // Orijin işaretçisi geometrisi
        private const double OCS_SIZE = 3.2808;   // Eksen çizgilerinin yarı uzunluğu (1 metre)
        /// <summary>
        /// The circle's radius is smaller than the 3.2808 half-length of the axis lines, so the
        /// cross arms reach past the circle on every side.
        /// </summary>
        private const double CROSS_SIZE = 1.9685;  // Dairenin yarıçapı (0.6 metre)

        public event EventHandler<string>? OnCompleted
        {
            add => _onCompleted = (EventHandler<string>?)Delegate.Combine(_onCompleted, value);
            remove => _onCompleted = (EventHandler<string>?)Delegate.Remove(_onCompleted, value);
        }

        #endregion

        #region Execute

        public void Execute(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            // With no active document or no target, it returns without raising OnCompleted.
            if (uidoc == null || TargetCAD == null) return;

            Document doc = uidoc.Document;

            try
            {
                var import = doc.GetElement(TargetCAD.ElementId) as ImportInstance;
                // Only ImportInstance elements have a transform to read. Any other element, or a
                // deleted one, is reported as not found.
                if (import == null) { _onCompleted?.Invoke(this, Lang.T("CAD objesi bulunamadı.", "CAD element not found.")); return; }

                // CAD'ın Revit içindeki dünya koordinatı
                XYZ cadOrigin = import.GetTransform().Origin;

                // Önce eski orijin grupları sil; sonra yeni çizimi ekle → orijinde tek grup kalır
                View? cadView = TargetCAD.OwnerViewId != null
                    ? doc.GetElement(TargetCAD.OwnerViewId) as View : null;
                // Detail lines are used only when the owner view exists and is one of the 2D types
                // below. Otherwise model lines go on a horizontal sketch plane at the origin's
                // height.
                bool is2DView = cadView != null && IsPlanView(cadView);

                using (Transaction trans = new Transaction(doc, "Orijin İşaretçisi Ekle"))
                {
                    trans.Start();

                    // Old markers are removed in the same transaction as the new drawing. If a
                    // later step throws, the uncommitted transaction is rolled back on dispose and
                    // the old groups stay.
                    DeleteOldOriginGroups(doc);

                    var ids = is2DView
                        ? DrawDetailLines(doc, cadView!, cadOrigin)
                        : DrawSketchLines(doc, cadOrigin);

                    // NewGroup needs at least one element, so nothing is grouped when no curve was
                    // created.
                    if (ids.Count > 0)
                    {
                        Group grp = doc.Create.NewGroup(ids);
                        SetGroupName(grp, GROUP_PREFIX);
                    }

                    TxCheck.CommitOrThrow(trans);
                }

                // Orijin noktasını ortalayarak görünümü ayarla
                if (is2DView)
                {
                    var active = uidoc.ActiveView;
                    // FocusOnOrigin zooms whatever view is active. The owner view is activated
                    // first so the zoom lands where the detail lines are visible.
                    if (active?.Id != cadView!.Id)
                    {
                        uidoc.ActiveView = cadView;
                        uidoc.RefreshActiveView();
                    }
                }
                FocusOnOrigin(uidoc, cadOrigin);

                _onCompleted?.Invoke(this,
                    Lang.T($"Orijin işaretlendi: ({ProjUnits.Len(cadOrigin.X, true)}, {ProjUnits.Len(cadOrigin.Y, true)}, {ProjUnits.Len(cadOrigin.Z, true)})",
                          $"Origin marked: ({ProjUnits.Len(cadOrigin.X, true)}, {ProjUnits.Len(cadOrigin.Y, true)}, {ProjUnits.Len(cadOrigin.Z, true)})"));
            }
            catch (Exception ex)
            {
                _onCompleted?.Invoke(this, Lang.T("Orijin bulma hatası: " + ex.Message, "Origin search error: " + ex.Message));
            }
        }

        #endregion

        #region Geometri Çizim

        /// <summary>
        /// Sketch ile 3D geometri çizer (2D görünüm yoksa)
        /// </summary>
        private List<ElementId> DrawSketchLines(Document doc, XYZ origin)
        {
            var ids = new List<ElementId>();

            // Global Z eksenine dik, orijin noktasından geçen sketch düzlemi
            Plane pl = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, origin);
            // A new sketch plane is created on each call. It is not part of the group, so
            // old-group cleanup does not remove it.
            SketchPlane sp = SketchPlane.Create(doc, pl);

            foreach (var c in BuildOriginGeometry(origin))
            {
                var l = doc.Create.NewModelCurve(c, sp);
                if (l != null) ids.Add(l.Id);
            }

            return ids;
        }

        /// <summary>
        /// 2D görünümde DetailCurve çizer.
        /// Çizimler görünüme bağlı olduğundan sadece bu görünümde görünür.
        /// </summary>
        private List<ElementId> DrawDetailLines(Document doc, View view, XYZ origin)
        {
            var ids = new List<ElementId>();

            foreach (var c in BuildOriginGeometry(origin))
            {
                var l = doc.Create.NewDetailCurve(view, c);
                if (l != null) ids.Add(l.Id);
            }

            return ids;
        }

        /// <summary>
        /// Çizilecek tüm parçaları üretir (düzlem ya da 2D view farketmez)
        /// </summary>
        private IEnumerable<Curve> BuildOriginGeometry(XYZ o)
        {
            // X ve Y eksen çizgileri
            yield return Line.CreateBound(o - XYZ.BasisX * OCS_SIZE, o + XYZ.BasisX * OCS_SIZE);
            yield return Line.CreateBound(o - XYZ.BasisY * OCS_SIZE, o + XYZ.BasisY * OCS_SIZE);

            // Orijin çevresinde iki yarım yaydan oluşan daire
            yield return Arc.Create(o, CROSS_SIZE, 0, Math.PI, XYZ.BasisX, XYZ.BasisY);
            // Together the two half arcs cover 0 to 2π in the XY plane around the origin.
            yield return Arc.Create(o, CROSS_SIZE, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY);
        }

        #endregion

        #region Yardımcı Metodlar (Grup, View)

        /// <summary>
        /// Önceden çizilmiş orijin gruplarını ve grup tiplerini siler
        /// </summary>
        private void DeleteOldOriginGroups(Document doc)
        {
            // Deleting a group instance leaves its GroupType behind. A second pass below removes
            // every type that carries the prefix.
            var oldGroups = new FilteredElementCollector(doc)
                .OfClass(typeof(Group))
                .Cast<Group>()
                .Where(g => g.GroupType?.Name != null && g.GroupType.Name.StartsWith(GROUP_PREFIX))
                .ToList();

            var typeIds = new HashSet<ElementId>();
            foreach (var grp in oldGroups)
            {
                typeIds.Add(grp.GroupType.Id);
                doc.Delete(grp.Id);
            }

            // Kalan grup tipleri
            var orphanTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(GroupType))
                .Cast<GroupType>()
                .Where(gt => gt.Name != null && gt.Name.StartsWith(GROUP_PREFIX))
                .Select(gt => gt.Id)
                .ToList();

            foreach (var id in orphanTypes)
            {
                // A type that cannot be deleted is skipped so the remaining ones are still
                // removed.
                try { doc.Delete(id); } catch { }
            }
        }

        private void SetGroupName(Group? grp, string name)
        {
            if (grp?.GroupType == null) return;
            try
            {
                // The name becomes the prefix plus the local time, e.g. QUANOVIO_CAD_ORIGIN_143005.
                // DeleteOldOriginGroups finds it by that prefix. If the rename throws, the type
                // keeps its default name and later runs will not find it.
                grp.GroupType.Name = name + "_" + DateTime.Now.ToString("HHmmss");
            }
            catch { }
        }

        /// <summary>
        /// Detay çizgisi çizilebilen 2D görünümleri kontrol eder
        /// </summary>
        private bool IsPlanView(View? view) => view?.ViewType is
            ViewType.FloorPlan or
            ViewType.CeilingPlan or
            ViewType.Elevation or
            ViewType.DraftingView or
            ViewType.EngineeringPlan or
            ViewType.AreaPlan or
            ViewType.Section or
            ViewType.Detail &&
            view!.ViewDirection.CrossProduct(XYZ.BasisZ).IsZeroLength();

        /// <summary>
        /// Açık görünümü orijin noktasına yakınlaştırıp ortalar.
        /// </summary>
        private void FocusOnOrigin(UIDocument uidoc, XYZ origin)
        {
            try
            {
                // This is null when the active view has no open UIView, for example while the view
                // switch is still pending.
                var view = uidoc.GetOpenUIViews()
                    .FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id);

                if (view != null)
                {
                    // OCS_SIZE + biraz padding — çizim dışarı taşmasın
                    var pad = new XYZ(OCS_SIZE * 2, OCS_SIZE * 2, 0);
                    // The pad is 2 × 3.2808 = 6.5616 ft each way. That gives a square about 13.1
                    // ft (4 m) across around axis lines that span 6.56 ft (2 m).
                    view.ZoomAndCenterRectangle(origin - pad, origin + pad);
                }
                else
                {
                    // Aktif görünüm için açık UIView bulunamazsa sadece yenile
                    uidoc.RefreshActiveView();
                }
            }
            catch
            {
                uidoc.RefreshActiveView();
            }
        }

        #endregion

        public string GetName() => "Find CAD Origin";
    }
}
