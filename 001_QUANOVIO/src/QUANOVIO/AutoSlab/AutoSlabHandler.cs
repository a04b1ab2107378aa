using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.Column;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoSlab
{
    public enum ApiAction { None, RefreshData, PickBeams, CreateDecks }

    public enum CreationMode { SelectedBeams, SelectedBeamsMerged }

    /// <summary>
    /// Runs the Auto Slab window's requests in Revit's API context. A deck is a floor strip over a
    /// picked beam: ExtensionMm to each side of the beam line, EdgeOffsetMm past each end (at ends
    /// that meet another picked beam and at open ends as EndReach says), split along the beam into
    /// pieces of at most 2 m, raised by OffsetMm. With CutColumns, pieces holding a structural
    /// column (grown by ColumnOffsetMm) are left out. The span runs SpanDirectionDeg from the beam:
    /// per-beam mode takes each beam's own direction and commits its decks before the next beam;
    /// merged mode takes the first beam's direction for every deck and commits them all at once.
    /// </summary>
    public class AutoSlabHandler : IExternalEventHandler
    {
        private const double PieceMm = 2000;
        private object window;

        public ApiAction Action { get; set; }
        public AutoSlabWindow WindowInstance { get => (AutoSlabWindow)window; set => window = value; }
        public List<ElementId> SelectedBeamIds { get; set; } = new List<ElementId>();
        public ElementId SelectedTypeId { get; set; }
        public double SpanDirectionDeg { get; set; }
        public double ExtensionMm { get; set; }
        public double OffsetMm { get; set; }
        public double EdgeOffsetMm { get; set; }
        public bool EdgeOffsetOuterOnly { get; set; }
        public bool CloseOpenEnds { get; set; }
        public bool EdgeFromBeamFace { get; set; }
        public bool CutColumns { get; set; }
        public double ColumnOffsetMm { get; set; }
        public CreationMode Mode { get; set; }

        /// <summary>Result of the last CreateDecks: one row per beam with its deck count, and the skipped beams.</summary>
        public List<ColumnResultRow> Placed { get; } = new List<ColumnResultRow>();
        public List<ColumnResultRow> Skipped { get; } = new List<ColumnResultRow>();
        public string Summary { get; private set; }

        public void Execute(UIApplication app)
        {
            ApiAction action = Action;
            Action = ApiAction.None;
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null) return;
            try
            {
                switch (action)
                {
                    case ApiAction.RefreshData:
                        var types = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>()
                            .Select(t => new FloorTypeItem(t.Id, t.Name, t.FamilyName)).OrderBy(t => t.Name).ToList();
                        if (window != null) ShowFloorTypes(types);
                        break;
                    case ApiAction.PickBeams:
                        IList<Reference> picked;
                        try { picked = uidoc.Selection.PickObjects(ObjectType.Element, new BeamSelectionFilter(), Lang.T("اختر الجوائز", "Pick beams")); }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                        SelectedBeamIds = picked.Select(r => r.ElementId).Distinct().ToList();
                        if (window != null) ShowBeamCount(SelectedBeamIds.Count);
                        break;
                    case ApiAction.CreateDecks:
                        CreateDecks(doc);
                        if (window != null) ShowResult();
                        break;
                }
            }
            catch (Exception ex)
            {
                if (window != null) ShowError(ex.Message);
                else throw;
            }
        }

        public string GetName() => "AutoSlab";

        private void CreateDecks(Document doc)
        {
            Placed.Clear();
            Skipped.Clear();
            var beams = SelectedBeamIds.Select(doc.GetElement).OfType<FamilyInstance>()
                .Where(b => (b.Location as LocationCurve)?.Curve is Line).ToList();
            foreach (var id in SelectedBeamIds.Where(id => !beams.Any(b => b.Id == id)))
                Skipped.Add(new ColumnResultRow { Text = id.ToString(), Status = Lang.T("ليس جائزاً مستقيماً", "Not a straight beam"), Count = 1 });
            var columns = CutColumns
                ? new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType()
                    .Select(c => (c.Location as LocationPoint)?.Point).Where(p => p != null).ToList()
                : new List<XYZ>();

            int total = 0;
            double? mergedSpan = null;
            Transaction tx = null;
            try
            {
                foreach (var beam in beams)
                {
                    if (tx == null) { tx = new Transaction(doc, "AutoSlab"); tx.Start(); }
                    double span = SpanOf(beam);
                    if (Mode == CreationMode.SelectedBeamsMerged) span = (mergedSpan ??= span);
                    int made = CreateBeamDecks(doc, beam, beams, columns, span, out int cut);
                    total += made;
                    Placed.Add(new ColumnResultRow { Text = beam.Name, TypeName = beam.Id.ToString(), Status = cut > 0 ? Lang.T("قطع الأعمدة", "Columns cut") + " " + cut : Lang.T("تم", "Done"), Count = made });
                    if (Mode == CreationMode.SelectedBeams) { tx.Commit(); tx = null; }
                }
                tx?.Commit();
            }
            finally
            {
                if (tx != null && tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
            }
            Summary = Lang.T($"تم إنشاء {total} طلية", $"{total} decks created");
        }

        /// <summary>Makes the deck pieces of one beam; returns their count and, in cut, how many a column removed.</summary>
        private int CreateBeamDecks(Document doc, FamilyInstance beam, List<FamilyInstance> beams, List<XYZ> columns, double span, out int cut)
        {
            cut = 0;
            var line = (Line)((LocationCurve)beam.Location).Curve;
            XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1);
            XYZ dir = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0).Normalize();
            XYZ side = new XYZ(-dir.Y, dir.X, 0);
            double half = Ft(ExtensionMm);
            double start = -EndReach(p0, beam, beams, half);
            double end = line.Length + EndReach(p1, beam, beams, half);
            double columnGrow = Ft(ColumnOffsetMm);
            ElementId levelId = beam.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsElementId() ?? beam.LevelId;
            int pieces = Math.Max(1, (int)Math.Ceiling((end - start) / Ft(PieceMm) - 1e-9));
            double step = (end - start) / pieces;
            int made = 0;
            for (int i = 0; i < pieces; i++)
            {
                double a = start + step * i, b = a + step;
                if (columns.Any(c => Inside(c, p0, dir, side, a - columnGrow, b + columnGrow, half + columnGrow))) { cut++; continue; }
                XYZ c0 = p0 + dir * a - side * half, c1 = p0 + dir * b - side * half, c2 = p0 + dir * b + side * half, c3 = p0 + dir * a + side * half;
                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(c0, c1));
                loop.Append(Line.CreateBound(c1, c2));
                loop.Append(Line.CreateBound(c2, c3));
                loop.Append(Line.CreateBound(c3, c0));
                Floor floor = Floor.Create(doc, new List<CurveLoop> { loop }, SelectedTypeId, levelId);
                floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(Ft(OffsetMm));
                floor.SpanDirectionAngle = span;
                made++;
            }
            return made;
        }

        /// <summary>The beam's plan direction turned by SpanDirectionDeg, in radians.</summary>
        private double SpanOf(FamilyInstance beam)
        {
            var line = (Line)((LocationCurve)beam.Location).Curve;
            XYZ d = line.GetEndPoint(1) - line.GetEndPoint(0);
            return Math.Atan2(d.Y, d.X) + SpanDirectionDeg * Math.PI / 180;
        }

        /// <summary>
        /// How far the deck runs past a beam end. At an end met by another picked beam, OuterOnly
        /// gives no edge offset, and EdgeFromBeamFace measures it from that beam's face, half its
        /// width back from the joint along this beam (the window allows one of the two); a beam
        /// that carries straight on has no face there. At an open end, met by no other picked beam,
        /// CloseOpenEnds carries the deck on by the extension as well, so the beam's free end lies
        /// inside the deck as its sides do.
        /// </summary>
        private double EndReach(XYZ point, FamilyInstance beam, List<FamilyInstance> beams, double half)
        {
            double edge = Ft(EdgeOffsetMm);
            var other = beams.FirstOrDefault(b => b != beam && Meets(b, point));
            if (other == null) return edge + (CloseOpenEnds ? half : 0);
            if (EdgeOffsetOuterOnly) return 0;
            XYZ a = End(beam, 1) - End(beam, 0), b = End(other, 1) - End(other, 0);
            // The sine of the angle between the two beams in plan.
            double sin = Math.Abs(a.X * b.Y - a.Y * b.X) / (Math.Sqrt(a.X * a.X + a.Y * a.Y) * Math.Sqrt(b.X * b.X + b.Y * b.Y));
            return EdgeFromBeamFace && sin > 1e-6 ? edge - HalfWidth(other) / sin : edge;
        }

        /// <summary>Whether a beam's line passes through the point in plan (at an end or along its span).</summary>
        private static bool Meets(FamilyInstance beam, XYZ point)
        {
            XYZ a = End(beam, 0), d = End(beam, 1) - a;
            double t = Math.Max(0, Math.Min(1, ((point.X - a.X) * d.X + (point.Y - a.Y) * d.Y) / (d.X * d.X + d.Y * d.Y)));
            return Math.Abs(a.X + d.X * t - point.X) < 0.01 && Math.Abs(a.Y + d.Y * t - point.Y) < 0.01;
        }

        private static XYZ End(FamilyInstance beam, int i) => ((LocationCurve)beam.Location).Curve.GetEndPoint(i);

        /// <summary>
        /// Half a beam's width from its box in plan: a beam of plan length l along (c, s) and of
        /// width w has a box l|c| + w|s| wide and l|s| + w|c| deep.
        /// </summary>
        private static double HalfWidth(FamilyInstance beam)
        {
            BoundingBoxXYZ box = beam.get_BoundingBox(null);
            XYZ d = End(beam, 1) - End(beam, 0);
            double l = Math.Sqrt(d.X * d.X + d.Y * d.Y), c = Math.Abs(d.X) / l, s = Math.Abs(d.Y) / l;
            return box == null ? 0 : ((box.Max.X - box.Min.X) * s + (box.Max.Y - box.Min.Y) * c - 2 * l * c * s) / 2;
        }

        private static bool Inside(XYZ point, XYZ origin, XYZ dir, XYZ side, double from, double to, double half)
        {
            XYZ v = new XYZ(point.X - origin.X, point.Y - origin.Y, 0);
            double along = v.DotProduct(dir), across = Math.Abs(v.DotProduct(side));
            return along >= from && along <= to && across <= half;
        }

        private static double Ft(double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

        private void ShowFloorTypes(List<FloorTypeItem> types) => WindowInstance.LoadData(types);

        private void ShowBeamCount(int count) => WindowInstance.SetBeamCount(count);

        private void ShowResult() => WindowInstance.ShowResult(Summary, Placed, Skipped);

        private void ShowError(string message) => WindowInstance.ShowResultError(message);
    }
}
