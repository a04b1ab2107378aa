using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.DivideFloor.Events
{
    public partial class ExecuteDivideHandler : IExternalEventHandler
    {
        private static readonly string appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), "divide_floor.log");

        /// <summary>
        /// Where AutoExportCsv saves the rows (WriteRecordsFile with no folder and the name "auto").
        /// </summary>
        private static readonly string csvFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), "auto");

        /// <summary>
        /// CreateFloor sets the level and offset itself, and CopyFloorSpecialParameters copies
        /// these special ones, so CopyParameters leaves them out.
        /// </summary>
        private static readonly HashSet<BuiltInParameter> excludedParameters = new HashSet<BuiltInParameter>
        {
            BuiltInParameter.LEVEL_PARAM,
            BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM,
            (BuiltInParameter)(-1001954),
            (BuiltInParameter)(-1012100),
            (BuiltInParameter)(-1012101)
        };

        private string configKey = Resources.Strings.p();
        private List<CsvRecord> csvData = new List<CsvRecord>();
        private List<CutJob> OpeningRequests = new List<CutJob>();
        private readonly Dictionary<ElementId, ElementId> elementMap = new Dictionary<ElementId, ElementId>();
        private readonly Dictionary<CurveLoop, (double minX, double minY, double maxX, double maxY)> boundsCache = new Dictionary<CurveLoop, (double, double, double, double)>();
        private readonly Dictionary<CurveLoop, XYZ> centroidCache = new Dictionary<CurveLoop, XYZ>();
        private readonly Dictionary<CurveLoop, double> areaCache = new Dictionary<CurveLoop, double>();

        /// <summary>
        /// True when Floor has the static Create(document, loops, typeId, levelId) of newer APIs,
        /// which takes several loops (outline and holes) in one call.
        /// </summary>
        public static bool HasFloorCreateApi()
        {
            return typeof(Floor).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Any(m => m.Name == "Create" && m.GetParameters().Length == 4);
        }

        private void ClearCaches()
        {
            boundsCache.Clear();
            centroidCache.Clear();
            areaCache.Clear();
        }

        /// <summary>
        /// Plan area of the loop (shoelace over its tessellated points), whatever its direction.
        /// </summary>
        private double GetCachedArea(CurveLoop loop)
        {
            if (loop == null) return 0;
            if (areaCache.TryGetValue(loop, out double cached)) return cached;
            var pts = new List<XYZ>();
            foreach (Curve c in loop)
            {
                IList<XYZ> t = c.Tessellate();
                for (int i = 0; i < t.Count - 1; i++) pts.Add(t[i]);
            }
            double a = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ p = pts[i], q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return areaCache[loop] = Math.Abs(a) / 2.0;
        }

        private (CurveLoop, double) PairWithAreaA(CurveLoop loop) => (loop, GetCachedArea(loop));

        private (CurveLoop, double) PairWithAreaB(CurveLoop loop) => (loop, GetCachedArea(loop));

        private int CountLoops(ElementId id) => loopsByElement.TryGetValue(id, out List<CurveLoop> loops) ? loops.Count : 0;

        private int CountCurves(ElementId id) => ComputedFloorLoops.TryGetValue(id, out List<CurveLoop> loops) ? loops.Sum(l => l.NumberOfCurves()) : 0;

        /// <summary>
        /// The solid of greatest volume, looking into instances too; null when there is none.
        /// </summary>
        private static Solid FindLargestSolid(GeometryElement geometry)
        {
            Solid best = null;
            if (geometry == null) return null;
            foreach (GeometryObject obj in geometry)
            {
                Solid s = obj is GeometryInstance gi ? FindLargestSolid(gi.GetInstanceGeometry()) : obj as Solid;
                if (s != null && s.Volume > 0 && (best == null || s.Volume > best.Volume)) best = s;
            }
            return best;
        }

        /// <summary>
        /// Copies of the loops moved up or down so that they lie at height z. Loops that fail to
        /// move are dropped.
        /// </summary>
        private List<CurveLoop> OffsetLoopsToHeight(List<CurveLoop> loops, double z)
        {
            var result = new List<CurveLoop>();
            foreach (CurveLoop loop in loops ?? new List<CurveLoop>())
            {
                try
                {
                    Curve first = loop?.FirstOrDefault();
                    if (first == null) continue;
                    Transform move = Transform.CreateTranslation(new XYZ(0, 0, z - first.GetEndPoint(0).Z));
                    var moved = new CurveLoop();
                    foreach (Curve c in loop) moved.Append(c.CreateTransformed(move));
                    result.Add(moved);
                }
                catch { }
            }
            return result;
        }

        private static CurveLoop ReverseLoop(CurveLoop loop)
        {
            var reversed = new CurveLoop();
            foreach (Curve c in loop.Reverse()) reversed.Append(c.CreateReversed());
            return reversed;
        }

        /// <summary>
        /// The largest loop of a group runs counterclockwise and the others, its holes, clockwise.
        /// </summary>
        private List<CurveLoop> OrientLoops(List<CurveLoop> group)
        {
            var ordered = group.OrderByDescending(GetCachedArea).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                try
                {
                    if (ordered[i].IsCounterclockwise(XYZ.BasisZ) != (i == 0)) ordered[i] = ReverseLoop(ordered[i]);
                }
                catch { }
            }
            return ordered;
        }

        /// <summary>
        /// Null when Revit cannot compute the boolean.
        /// </summary>
        private static Solid TryBooleanOperation(Solid a, Solid b, BooleanOperationsType type)
        {
            try { return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, type); }
            catch (Exception ex) { WriteLog("[BOOL] " + type + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// A new floor of the source's type on its level and offset, with the source's parameters.
        /// Must run inside an open transaction.
        /// </summary>
        private ElementId CreateFloor(Document doc, List<CurveLoop> loops, FloorType floorType, Level level, double offset, Floor source)
        {
            Floor floor = Floor.Create(doc, loops, floorType.Id, level.Id);
            if (floor == null) return null;
            floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(offset);
            if (source != null)
            {
                CopyParameters(source, floor);
                CopyFloorSpecialParameters(source, floor);
            }
            return floor.Id;
        }

        private FailureHandlingOptions ConfigureFailureHandling(Transaction transaction)
        {
            FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new FailurePreprocessor());
            options.SetClearAfterRollback(true);
            return options;
        }

        /// <summary>
        /// Deletes warnings so that a divide is not stopped by them; errors stay.
        /// </summary>
        private sealed class FailurePreprocessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (FailureMessageAccessor m in failuresAccessor.GetFailureMessages())
                {
                    if (m.GetSeverity() == FailureSeverity.Warning) failuresAccessor.DeleteWarning(m);
                }
                return FailureProcessingResult.Continue;
            }
        }

        private sealed partial class DivideContext
        {
            public Document RevitDocument;
            public ExecuteDivideHandler Handler;
            public Floor hostFloor;
            public string SourceName;

            /// <summary>
            /// One floor from the loops in a transaction of its own; null when it is not committed.
            /// </summary>
            internal ElementId TryCommitFloor(string groupName, List<CurveLoop> loops, ref DivideState runCtx)
            {
                using (var t = new Transaction(RevitDocument, "Divide Floor " + SourceName + " " + groupName))
                {
                    try
                    {
                        t.Start();
                        t.SetFailureHandlingOptions(Handler.ConfigureFailureHandling(t));
                        ElementId id = Handler.CreateFloor(RevitDocument, loops, runCtx.SelectedFloorType, runCtx.TargetLevel, runCtx.Offset, hostFloor);
                        if (t.Commit() == TransactionStatus.Committed) return id;
                    }
                    catch (Exception ex)
                    {
                        WriteLog("[" + SourceName + "] " + groupName + ": " + ex.Message);
                        TxCheck.RollBackIfOpen(t);
                    }
                    return null;
                }
            }
        }
    }
}
