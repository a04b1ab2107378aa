/*
 * Sets up a beam-placement command that opens a single modeless window owned by the Revit main
 * window and pairs it with an external event handler. It also defines plain data holders for DWG
 * text and lines, duplicate checks and placement counts. The command keeps the window, handler and
 * event in static fields so that repeated runs reuse or restore one window, and the window's
 * Closed event clears them. NaturalStringComparer orders strings with digit runs compared by
 * value, and BeamCADFilter limits picking to import instances. BeamAlignHandler runs in one
 * transaction from an external event: it collects straight grid axes, finds for each structural
 * framing element the nearest parallel axis, and shifts the beam along that axis's normal within a
 * tolerance. It reports per-beam outcome counts through OnComplete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.ParameterFill.Services;

namespace QUANOVIO.Beam
{
    /// <summary>置梁统计结果</summary>
    public class BeamPlacementResult
    {
        public int Total { get; set; }
        public int New_ { get; set; }
        public int Duplicate { get; set; }
    }
    /// <summary>
    /// 置梁命令 - 内部外部事件模式
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class BeamCommand : IExternalCommand
    {
        /// <summary>
        /// These are static so they outlive a single Execute call, which lets a later run find the
        /// open window; the Closed handler below resets all three to null.
        /// </summary>
        private static BeamWindow beamWindow;
        private static BeamEventHandler eventHandler;
        private static ExternalEvent externalEvent;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (!QUANOVIO.License.LicenseGuard.VerifyPaid()) return Result.Cancelled;
                // A new window is built when none exists, when it is no longer loaded, or when
                // ReleaseIfStale returns true; otherwise the existing window is restored.
                if (beamWindow == null || !beamWindow.IsLoaded || QUANOVIO.Shared.DocBinding.ReleaseIfStale(beamWindow))
                {
                    // The previous external event is disposed before its replacement is created,
                    // because the new handler and window pair takes over the static fields.
                    externalEvent?.Dispose();
                    eventHandler = new BeamEventHandler();
                    externalEvent = QUANOVIO.Shared.SafeEvent.Create(eventHandler);
                    beamWindow = new BeamWindow(externalEvent, eventHandler);

                    // EnsureHandle creates the native handle before Show, so the Owner can be set
                    // to Revit's main window at this point.
                    var interopHelper = new WindowInteropHelper(beamWindow);
                    interopHelper.EnsureHandle();
                    interopHelper.Owner = commandData.Application.MainWindowHandle;
                    // 窗口关了就把句柄清掉
                    beamWindow.Closed += (s, args) => { externalEvent?.Dispose(); externalEvent = null; eventHandler = null; beamWindow = null; };

                    // The action is set before the event is raised, so the handler knows to load
                    // data when Revit next runs it.
                    eventHandler.Action = BeamAction.LoadData;
                    QUANOVIO.Shared.SafeEvent.RaiseQueued(externalEvent);
                    beamWindow.Show();
                }
                else
                {
                    QUANOVIO.Shared.WindowHelper.Restore(beamWindow);
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception is passed back to Revit as the command message with a Failed
                // result.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// 梁截面尺寸信息
    /// </summary>
    public class BeamSizeInfo
    {
        public string TextValue { get; set; }
        public string WidthText { get; set; }
        public int Count { get; set; }
        public double Width_mm { get; set; }
        public string MatchInfo { get; set; }
    }

    /// <summary>
    /// 颜色选项
    /// </summary>
    public class ColorOption
    {
        public short Value { get; set; }
        public string Display { get; set; }
        public string ColorHex { get; set; }
    }

    /// <summary>
    /// 类型选择项（用于筛选）
    /// </summary>
    public class TypeItem
    {
        public FamilySymbol Symbol { get; set; }
        /// <summary>
        /// Falls back to a resource string when Symbol is null, so bindings never get a null name
        /// from a missing symbol.
        /// </summary>
        public string Name => Symbol?.Name ?? Resources.Strings.p();
        /// <summary>
        /// Items start checked, so a newly built filter list includes every type until the user
        /// unticks some.
        /// </summary>
        private bool _isChecked = true;

        /// <summary>
        /// 是否勾选
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set => _isChecked = value;
        }
    }
}

namespace CheckBoxSelection
{
    /// <summary>DWG 图中一段文字</summary>
    class TextNote2
    {
        public string Text { get; set; }
        public XYZ CenterPoint { get; set; }
        public string Handle { get; set; }
    }

    /// <summary>DWG 图中一条直线</summary>
    class LineSegment2
    {
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
    }

    /// <summary>
    /// 图纸解析结果：文字与直线。
    /// </summary>
    class SketchData
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them or iterate over them
        /// without a null check.
        /// </summary>
        public List<TextNote2> TextData { get; set; } = new List<TextNote2>();
        public List<LineSegment2> LineData { get; set; } = new List<LineSegment2>();
    }

    /// <summary>一段文字及其相关的直线</summary>
    class TextLineGroup
    {
        public TextNote2 Text { get; set; }
        public List<LineSegment2> Lines { get; set; }
    }

    /// <summary>一段文字与它的配对直线</summary>
    class TextLinePair
    {
        public TextNote2 Text { get; set; }
        public LinePair Pair { get; set; }
    }

    /// <summary>两根线的配对结果</summary>
    class LinePair
    {
        public LineSegment2 Line1 { get; set; }
        public LineSegment2 Line2 { get; set; }
    }

    /// <summary>一根梁轨迹 + 放置后的实例 Id</summary>
    class BeamSegment
    {
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
        public ElementId BeamId { get; set; }
    }

    /// <summary>重复检测结果</summary>
    class DuplicateCheck
    {
        public bool IsDuplicate { get; set; }
        public ElementId ExistingId { get; set; }
    }

    /// <summary>放梁计数</summary>
    class PlacementCounts
    {
        public int Total { get; set; }
        public int New_ { get; set; }
        public int Dup { get; set; }
    }

    /// <summary>导入设置</summary>
    class ImportSettings
    {
        public string FilePath { get; set; }
        public Transform Transform { get; set; }
        public ElementId TypeId { get; set; }
        /// <summary>
        /// The default of 1.0 means one drawing unit is treated as one millimetre unless the caller
        /// sets another scale.
        /// </summary>
        public double MmPerUnit { get; set; } = 1.0;
    }
}
namespace QUANOVIO.Beam
{
    /// <summary>
    /// 数字感知的自然排序：连续数字段按数值比较（先比去前导零后的长度，再逐位比），
    /// 其余字符按序号比较，最后按字符串长度定先后。
    /// </summary>
    public class NaturalStringComparer : IComparer<string>
    {
        /// <summary>
        /// The constructor is private, so this shared, stateless instance is the only one.
        /// </summary>
        public static readonly NaturalStringComparer Instance = new NaturalStringComparer();
        private NaturalStringComparer()
        {
        }

        public int Compare(string x, string y)
        {
            if (x == null && y == null) return 0;               // x = y
            if (x == null) return -1;                            // x < y
            if (y == null) return 1;                             // x > y

            int index1 = 0;
            int index2 = 0;
            while (index1 < x.Length && index2 < y.Length)
            {
                // When both positions hold digits, the whole run on each side is consumed and
                // compared as a number; otherwise a single character is compared.
                if (char.IsDigit(x[index1]) && char.IsDigit(y[index2]))
                {
                    int startNum1 = index1;
                    int startNum2 = index2;
                    while (index1 < x.Length && char.IsDigit(x[index1])) index1++;
                    while (index2 < y.Length && char.IsDigit(y[index2])) index2++;

                    // Leading zeros are stripped so that "007" and "7" compare equal here; a run
                    // of only zeros becomes empty and counts as the smallest value.
                    string num1 = x.Substring(startNum1, index1 - startNum1).TrimStart('0');
                    string num2 = y.Substring(startNum2, index2 - startNum2).TrimStart('0');

                    // After zero stripping, a longer digit string is the larger number, e.g. "B10"
                    // vs "B9" gives lengths 2 vs 1, so "B9" sorts first.
                    if (num1.Length != num2.Length)
                        return num1.Length.CompareTo(num2.Length);

                    // With equal lengths, an ordinal comparison of the digit characters gives the
                    // same order as a numeric comparison, and it cannot overflow on long runs.
                    int numCompare = string.Compare(num1, num2, StringComparison.Ordinal);
                    if (numCompare != 0) return numCompare;
                }
                else
                {
                    // Non-digit characters are compared ordinally, so the order is case-sensitive
                    // and "Z" sorts before "a".
                    int charCompare = string.Compare(
                        x[index1].ToString(),
                        y[index2].ToString(),
                        StringComparison.Ordinal);
                    if (charCompare != 0) return charCompare;
                    index1++;
                    index2++;
                }
            }
            // When every compared part is equal, the shorter whole string comes first, e.g. "A7"
            // before "A07" (2 vs 3 characters).
            return x.Length.CompareTo(y.Length);
        }
    }

    /// <summary>
    /// CAD文件选择过滤器
    /// </summary>
    public class BeamCADFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            // Only import instances, such as linked or imported CAD, can be picked.
            return element is ImportInstance;
        }

        public bool AllowReference(Autodesk.Revit.DB.Reference refer, XYZ point)
        {
            // All references are rejected, so the user picks whole elements and never
            // sub-geometry.
            return false;
        }
    }

    /// <summary>
    /// 梁贴轴结果：各项计数 + 失败时的错误信息。Moved 是真挪动的条数（已贴合的不算）。
    /// </summary>
    public class BeamAlignResult
    {
        /// <summary>
        /// Each valid beam id adds to exactly one counter; ids whose element cannot be fetched or
        /// is invalid are counted nowhere.
        /// </summary>
        public int Moved;
        public int AlreadyOn;       // 已在轴上
        public int TooFar;          // 离最近的平行轴超过容差
        public int NotParallel;     // 梁轨迹没有一条与选中轴平行
        public int NoShape;         // 求不出梁中心线
        public int NotBeam;         // 不是梁
        public int Failed;          // 通过全部判定却移动失败
        public string Error;
    }

    /// <summary>
    /// 梁贴轴事务本体，由 ExternalEvent 在 Revit API 上下文里执行。
    /// 每条梁沿轴法向平移到与其平行且最近的选中轴上（未选轴时用全部轴网）；
    /// 整体平移，长度与截面不动。结果经 OnComplete 返回。
    /// </summary>
    public class BeamAlignHandler : IExternalEventHandler
    {
        public List<ElementId> BeamIds { get; set; } = new List<ElementId>();
        public List<ElementId> GridIds { get; set; } = new List<ElementId>();
        /// <summary>
        /// Compared against the distance from the beam centre line to the chosen axis, so beams
        /// farther off count as TooFar and are not moved.
        /// </summary>
        public double ToleranceFt { get; set; } = 0.06561679790026247;  // 20mm，内部单位英尺
        /// <summary>
        /// Used through its sine: a beam is parallel when the 2D cross product with the axis
        /// direction does not exceed sin(5°).
        /// </summary>
        public double AngleTolRad { get; set; } = 5.0 * Math.PI / 180.0;
        public Action<BeamAlignResult> OnComplete { get; set; }

        public string GetName() => Resources.Strings.Cif();

        // 一根轴的方向、法向与沿法向的投影
        private class GridAxis
        {
            public XYZ direction;
            public XYZ normal;
            public double offset;
            public string gridName;
        }

        /// <summary>
        /// This 0.1 mm threshold applies both to the distance from the axis and to the difference
        /// between the two end projections.
        /// </summary>
        private const double OnAxisTolerance = 0.00032808398950131233;    // 0.1mm

        /// <summary>
        /// Every early return and every exception still passes through finally, so OnComplete
        /// always receives a result, with Error set on failure.
        /// </summary>
        public void Execute(UIApplication app)
        {
            var result = new BeamAlignResult();
            try
            {
                Document doc = app.ActiveUIDocument?.Document;
                if (doc == null) { result.Error = QUANOVIO.Shared.Lang.T(Resources.Strings.abu(), Resources.Strings.abV()); return; }
                if (BeamIds == null || BeamIds.Count == 0) { result.Error = QUANOVIO.Shared.Lang.T(Resources.Strings.CiG(), Resources.Strings.Cig()); return; }

                var axes = CollectAxes(doc, GridIds);
                if (axes.Count == 0) { result.Error = QUANOVIO.Shared.Lang.T(Resources.Strings.aLY(), Resources.Strings.CiH()); return; }

                using (var t = new Transaction(doc, Resources.Strings.Cih()))
                {
                    // 回滚后清除失败信息
                    var opts = t.GetFailureHandlingOptions();
                    opts.SetClearAfterRollback(true);
                    t.SetFailureHandlingOptions(opts);
                    t.Start();
                    foreach (var id in BeamIds)
                    {
                        Element el = null;
                        // A failing lookup is treated like a missing element and skipped.
                        try { el = doc.GetElement(id); } catch { }
                        if (el == null || !el.IsValidObject) continue;
                        if (!IsBeamElement(el)) { result.NotBeam++; continue; }
                        MoveBeam(el, axes, result);
                    }
                    // If the commit throws, the catch below records the message in Error.
                    TxCheck.CommitOrThrow(t);
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            finally
            {
                try { OnComplete?.Invoke(result); } catch { }
            }
        }

        /// <summary>是否为结构框架（梁）</summary>
        private static bool IsBeamElement(Element el)
        {
            // The category id is compared against OST_StructuralFraming through
            // ElementIdHelper.GetValue; any exception counts as not a beam.
            try { return el?.Category != null && ElementIdHelper.GetValue(el.Category.Id) == (long)BuiltInCategory.OST_StructuralFraming; }
            catch { return false; }
        }

        /// <summary>收集选中轴网（未选时取全部）的方向、法向与投影，只取直线轴。</summary>
        private static List<GridAxis> CollectAxes(Document doc, List<ElementId> gridIds)
        {
            var axes = new List<GridAxis>();

            IEnumerable<Grid> grids;
            // A null or empty selection falls back to every grid in the document.
            if (gridIds != null && gridIds.Count > 0)
                grids = gridIds.Select(id => doc.GetElement(id) as Grid).Where(g => g != null && g.IsValidObject);
            else
                grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Where(g => g.IsValidObject);

            foreach (var g in grids)
            {
                Line line = null;
                // Curved grids such as arcs do not cast to Line and are skipped.
                try { line = g.Curve as Line; } catch { }
                if (line == null) continue;
                try
                {
                    // The direction is flattened to plan, and a grid with no horizontal extent is
                    // skipped to avoid normalising a zero vector.
                    var d = new XYZ(line.Direction.X, line.Direction.Y, 0);
                    if (d.GetLength() < 1e-9) continue;
                    d = d.Normalize();
                    var n = new XYZ(-d.Y, d.X, 0);    // d 绕 Z 转 +90°：法向
                    var ep = line.GetEndPoint(0);
                    // offset is the signed distance of the grid line from the origin along n, e.g.
                    // a grid along X through y=5 gives d=(1,0,0), n=(0,1,0) and offset 5.
                    axes.Add(new GridAxis { direction = d, normal = n, offset = ep.X * n.X + ep.Y * n.Y, gridName = GridNameOf(g) });
                }
                catch { }
            }
            return axes;
        }

        private static string GridNameOf(Grid g) { try { return g.Name ?? Resources.Strings.p(); } catch { return Resources.Strings.p(); } }

        /// <summary>
        /// 把一根梁平移到与它平行且最近的选中轴上。
        /// </summary>
        private void MoveBeam(Element el, List<GridAxis> axes, BeamAlignResult r)
        {
            // The plan centre line is taken with the first axis's normal and direction as
            // arguments; its Dir, P0 and P1 drive the tests below.
            var center = MemberCenter.Of(el, null, axes[0].normal, axes[0].direction, axes[0].direction, axes[0].normal);
            if (center == null || center.Dir == null) { r.NoShape++; return; }

            double sinTol = Math.Sin(AngleTolRad);
            GridAxis best = null;
            double bestDist = double.MaxValue;
            double bestDelta = 0;
            bool anyParallel = false;
            foreach (var axis in axes)
            {
                // 平行性：梁轨迹方向与轴方向的叉积模（无符号，梁两端对调也认）
                double cross = Math.Abs(center.Dir.X * axis.direction.Y - center.Dir.Y * axis.direction.X);
                if (cross > sinTol) continue;
                anyParallel = true;
                double a0 = MemberCenter.Project(center.P0, axis.normal);
                double a1 = MemberCenter.Project(center.P1, axis.normal);
                // Example: ends projecting to 4.99 and 5.01 give beamD 5.00; with an axis offset
                // of 5.02, delta is 0.02 ft, and the smallest |delta| across parallel axes wins.
                double beamD = (a0 + a1) / 2.0;            // 梁中心线沿法向的投影（两端平均）
                double delta = axis.offset - beamD;      // > 0 就得沿法向正向推
                double dist = Math.Abs(delta);
                if (dist < bestDist) { bestDist = dist; bestDelta = delta; best = axis; }
            }
            if (!anyParallel || best == null) { r.NotParallel++; return; }

            // 已在轴上：离得近且两端投影一致
            double projErrBefore = Math.Abs(MemberCenter.Project(center.P0, best.normal) - MemberCenter.Project(center.P1, best.normal));
            if (bestDist <= OnAxisTolerance && projErrBefore <= OnAxisTolerance)
            { r.AlreadyOn++; return; }
            // The AlreadyOn test comes first, so a beam sitting on the axis is never reported as
            // too far.
            if (bestDist > ToleranceFt) { r.TooFar++; return; }

            if (ShiftBeam(el, center, best, bestDelta)) r.Moved++;
            else r.Failed++;
        }

        /// <summary>沿轴法向整体位移一条梁：直线定位线则平行迁移两端点，否则退到 MoveElement。</summary>
        private bool ShiftBeam(Element el, PlanCenterLine center, GridAxis best, double bestDelta)
        {
            try
            {
                if (el.Location is LocationCurve lc && lc.Curve is Line line)
                {
                    var s = line.GetEndPoint(0);
                    var e = line.GetEndPoint(1);
                    double sd = MemberCenter.Project(new XYZ(s.X, s.Y, 0), best.normal);
                    double ed = MemberCenter.Project(new XYZ(e.X, e.Y, 0), best.normal);
                    double lineD = (sd + ed) / 2.0;      // 定位线沿法向的投影
                    double centerD = (MemberCenter.Project(center.P0, best.normal) + MemberCenter.Project(center.P1, best.normal)) / 2.0;  // 中心线沿法向的投影
                    double targetD = best.offset + (lineD - centerD);   // 保持定位线与中心线的偏差
                    XYZ p0 = NormalOffset(s, best.normal, targetD);
                    XYZ p1 = NormalOffset(e, best.normal, targetD);
                    if (p0.DistanceTo(p1) < 1e-7) return false;   // 退化线拒绝，别写
                    lc.Curve = Line.CreateBound(p0, p1);        // 平行迁移整条线，长度不变
                    return true;
                }
                // The fallback moves the whole element by bestDelta along the normal with no
                // vertical change.
                XYZ delta = new XYZ(best.normal.X * bestDelta, best.normal.Y * bestDelta, 0);
                ElementTransformUtils.MoveElement(el.Document, el.Id, delta);
                return true;
            }
            catch { return false; }
        }

        /// <summary>把点 p 沿 n 方向平移到投影值 targetProj（z 不动）</summary>
        private static XYZ NormalOffset(XYZ p, XYZ n, double targetProj)
        {
            // Example: p=(3,4.9,z), n=(0,1,0), target 5.12 gives cur 4.9 and d 0.22, so the result
            // is (3,5.12,z).
            double cur = p.X * n.X + p.Y * n.Y;     // p 当前沿 n 的投影长度
            double d = targetProj - cur;       // 正值 = 沿 n 正向推
            return new XYZ(p.X + n.X * d, p.Y + n.Y * d, p.Z);
        }
    }
}
