/*
 * Runs inside Revit as an external event handler that moves elements from one level to another
 * without moving them in the model. A caller sets Action and raises the event. Collect reads the
 * selection, or asks the user to pick, finds each element's level parameters from a per-category
 * table, groups them into RelevelRow entries and raises Collected. Apply takes the rows in
 * RowsToApply, reassigns levels inside one transaction and reports a summary through Applied.
 * Offset-based elements get their offset shifted by the elevation difference and their hosted
 * inserts put back at captured world positions; point- and curve-based elements get their old
 * location written back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using QUANOVIO.Shared;

using System.Windows.Threading;

namespace QUANOVIO.Relevel
{
    public class RelevelEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Chooses what Execute does on the next raise; any value other than Collect or Apply makes
        /// Execute do nothing.
        /// </summary>
        public RelevelAction Action { get; set; }
        /// <summary>
        /// Replaced as a whole by each Collect run, one row per category, role, level parameter and
        /// source level.
        /// </summary>
        public List<RelevelRow> Rows { get; private set; } = new List<RelevelRow>();
        /// <summary>
        /// Every level in the document, sorted by elevation; the same list instance is shared by
        /// all collected rows as their target choices.
        /// </summary>
        public List<LevelOption> Levels { get; private set; } = new List<LevelOption>();
        /// <summary>
        /// Set by the caller before raising Apply; only rows with both Apply and Changed set are
        /// acted on, and null is treated as empty.
        /// </summary>
        public List<RelevelRow> RowsToApply { get; set; } = new List<RelevelRow>();
        public string Summary { get; private set; } = string.Empty;

        public event Action? Collected;
        public event Action<string>? Applied;
        public event Action<string>? ErrorOccurred;

        /// <summary>
        /// Used only to hide the window while the user picks elements and to show it again; calls
        /// go through its Dispatcher so they run on the window's own thread.
        /// </summary>
        public RelevelWindow? WindowInstance { get; set; }

        private static readonly string LogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Relevel", "Relevel.log");
        /// <summary>
        /// With this false, Log returns at once and none of the messages below are written.
        /// </summary>
        private static readonly bool LogEnabled = false;

        /// <summary>
        /// Static logging helper.
        /// <para>In Revit's .NET environment, tracing relies completely on `%APPDATA%\Relevel\Relevel.log`.</para>
        /// </summary>
        /// <param name="message">Message to append.</param>
        private static void Log(string message)
        {
            // Write failures are swallowed so logging can never abort an edit.
            if (!LogEnabled) return;
            try
            {
                string logLine = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
                File.AppendAllText(LogFilePath, logLine + Environment.NewLine);
            }
            catch { }
        }

        public void Execute(UIApplication app)
        {
            UIDocument? uiDoc = app.ActiveUIDocument;
            // With no open document there is nothing to collect or edit, and no event is raised.
            if (uiDoc == null) return;
            try
            {
                if (Action == RelevelAction.Collect)
                {
                    this.CollectRows(uiDoc);
                }
                else if (Action == RelevelAction.Apply)
                {
                    this.ApplyRows(uiDoc.Document);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either action end up here as one message; per-element failures
                // during Apply are caught earlier and counted into the summary instead.
                ErrorOccurred?.Invoke(QUANOVIO.Shared.Lang.T("Relevel error: ", "Relevel error: ") + ex.Message);
            }
        }

        public string GetName()
        {
            return "Relevel level-bound elements";
        }

        /// <summary>
        /// Maps a category to the level parameters it is relevelled by. Walls and both column
        /// categories give two specs (base and top), so one element can appear in two rows;
        /// structural framing is handled through its location curve; any other category, including
        /// ones not listed, falls back to FAMILY_LEVEL_PARAM with its location point. INVALID as
        /// OffsetBip means no offset parameter is adjusted.
        /// </summary>
        private static List<LevelParamSpec> GetLevelParamSpecs(BuiltInCategory bic)
        {
            List<LevelParamSpec> specs = new List<LevelParamSpec>();
            if (bic == BuiltInCategory.OST_Walls)
            {
                specs.Add(new LevelParamSpec { Label = Lang.T("Wall base", "Wall base"), LevelBip = BuiltInParameter.WALL_BASE_CONSTRAINT, OffsetBip = BuiltInParameter.WALL_BASE_OFFSET, Mech = LevelMech.Offset });
                specs.Add(new LevelParamSpec { Label = Lang.T("Wall top", "Wall top"), LevelBip = BuiltInParameter.WALL_HEIGHT_TYPE, OffsetBip = BuiltInParameter.WALL_TOP_OFFSET, Mech = LevelMech.Offset });
            }
            else if (bic == BuiltInCategory.OST_Floors)
            {
                specs.Add(new LevelParamSpec { Label = Lang.T("Level", "Level"), LevelBip = BuiltInParameter.LEVEL_PARAM, OffsetBip = BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, Mech = LevelMech.Offset });
            }
            else if (bic == BuiltInCategory.OST_Ceilings)
            {
                specs.Add(new LevelParamSpec { Label = Lang.T("Level", "Level"), LevelBip = BuiltInParameter.LEVEL_PARAM, OffsetBip = BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, Mech = LevelMech.Offset });
            }
            else if (bic == BuiltInCategory.OST_Columns || bic == BuiltInCategory.OST_StructuralColumns)
            {
                specs.Add(new LevelParamSpec { Label = Lang.T("Wall base", "Wall base"), LevelBip = BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, OffsetBip = BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, Mech = LevelMech.Offset });
                specs.Add(new LevelParamSpec { Label = Lang.T("Wall top", "Wall top"), LevelBip = BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, OffsetBip = BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, Mech = LevelMech.Offset });
            }
            else if (bic == BuiltInCategory.OST_StructuralFraming)
            {
                specs.Add(new LevelParamSpec { Label = Lang.T("Grid", "Grid"), LevelBip = BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, OffsetBip = BuiltInParameter.INVALID, Mech = LevelMech.LocationCurve });
            }
            else
            {
                specs.Add(new LevelParamSpec { Label = Lang.T("Level", "Level"), LevelBip = BuiltInParameter.FAMILY_LEVEL_PARAM, OffsetBip = BuiltInParameter.INVALID, Mech = LevelMech.LocationPoint });
            }
            return specs;
        }

        private static BuiltInCategory ToBuiltInCategory(Category cat)
        {
            // Only built-in categories have ids matching a BuiltInCategory value; any other id
            // matches no branch above and so gets the default point-based spec.
            return (BuiltInCategory)cat.Id.Value;
        }

        /// <summary>
        /// Produces one binding per spec whose level parameter exists, stores an ElementId and
        /// points to a real Level. A null element, which GetElement can return, or one without a
        /// category gives an empty list.
        /// </summary>
        private List<ElementLevelBinding> FindLevelBindings(Element ele)
        {
            List<ElementLevelBinding> groups = new List<ElementLevelBinding>();
            if (ele?.Category == null) return groups;

            var defs = GetLevelParamSpecs(ToBuiltInCategory(ele.Category));
            foreach (var def in defs)
            {
                try
                {
                    Parameter pLevel = ele.get_Parameter(def.LevelBip);
                    if (pLevel == null || pLevel.StorageType != StorageType.ElementId) continue;

                    ElementId lid = pLevel.AsElementId();
                    if (lid == null || lid == ElementId.InvalidElementId) continue;

                    var l = ele.Document.GetElement(lid) as Level;
                    if (l == null) continue;

                    groups.Add(new ElementLevelBinding { ElementId = ele.Id, CategoryName = ele.Category.Name, Spec = def, LevelId = lid });
                }
                catch { }
            }
            return groups;
        }

        private void CollectRows(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;
            var sel = uiDoc.Selection.GetElementIds().ToList();
            // Only with an empty selection is the user asked to pick.
            if (sel.Count == 0)
            {
                // Hide before entering PickObjects so the picker is reachable.
                WindowInstance?.Dispatcher.Invoke(() => WindowInstance!.Hide());
                try { sel = uiDoc.Selection.PickObjects(ObjectType.Element, Lang.T("Select Level-related elements to collect", "")).Select(r => r.ElementId).ToList(); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                finally
                {
                    WindowInstance?.Dispatcher.Invoke(() =>
                    {
                        WindowInstance!.Show();
                        WindowInstance!.Activate();
                    });
                }
            }

            // Levels are read on every Collect so rows reflect levels added or renamed since the
            // last run.
            Levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).Select(l => new LevelOption { Id = l.Id, Name = l.Name, Elevation = l.Elevation }).ToList();
            var allGroups = new List<ElementLevelBinding>();
            foreach (var id in sel) allGroups.AddRange(this.FindLevelBindings(doc.GetElement(id)));
            // Grouping by category name, role label, parameter and current level merges, for
            // example, ten walls based on the same level into one row, while their tops form
            // separate rows per top level.
            Rows = allGroups.GroupBy(g => new { CatName = g.CategoryName, Role = g.Spec.Label, g.Spec.LevelBip, g.LevelId }).Select(group =>
            {
                var first = group.First();
                var fromLevel = doc.GetElement(group.Key.LevelId) as Level;
                var row = new RelevelRow { Category = group.Key.CatName, Role = group.Key.Role, LevelBip = first.Spec.LevelBip, OffsetBip = first.Spec.OffsetBip, Mech = first.Spec.Mech, FromLevelId = group.Key.LevelId };
                row.FromLevelName = fromLevel?.Name ?? Lang.T("(unknown level)", "");
                // Distinct guards against one element id appearing twice when the same id was in
                // the selection more than once.
                row.Elements = group.Select(b => b.ElementId).Distinct().ToList();
                row.Levels = Levels;
                // Target starts at the row's current level; null only if that level is missing
                // from the sorted list.
                row.Target = Levels.FirstOrDefault(l => l.Id == group.Key.LevelId);
                return row;
            }).OrderBy(r => r.Category).ThenBy(r => r.Role).ThenBy(r => r.FromLevelName, QUANOVIO.Column.NaturalStringComparer.Instance).ToList();
            Collected?.Invoke();
        }

        private void ApplyRows(Document doc)
        {
            // Rows the user left unticked or unchanged are dropped before the transaction opens;
            // if none remain, no transaction is started.
            var toApply = (RowsToApply ?? new List<RelevelRow>()).Where(r => r.Apply && r.Changed).ToList();
            if (toApply.Count == 0) { Summary = Lang.T("No level changes selected.", ""); Applied?.Invoke(Summary); return; }

            int ok = 0;
            var errors = new Dictionary<string, int>();
            // All rows share one transaction, so one undo reverts the whole run.
            using (var trans = new Transaction(doc, "Relevel level bound elements"))
            {
                trans.Start();
                foreach (var row in toApply)
                {
                    var targetLevel = doc.GetElement(row.Target.Id) as Level;
                    // A target level deleted since Collect skips the row without counting its
                    // elements as updated or failed.
                    if (targetLevel == null) continue;

                    foreach (var eid in row.Elements)
                    {
                        var ele = doc.GetElement(eid);
                        if (ele == null) continue;
                        try
                        {
                            if (row.Mech == LevelMech.Offset)
                            {
                                ApplyKeepingOffset(doc, ele, row, targetLevel);
                            }
                            else
                            {
                                ApplyRelocating(doc, ele, row, targetLevel);
                            }
                            ok++;
                        }
                        catch (Exception ex) { IncrementCount(errors, $"{row.Category}/{row.Role}: {ex.Message}"); }
                    }
                }
                TxCheck.CommitOrThrow(trans);
            }
            int fail = errors.Values.Sum();
            Summary = fail == 0
                ? Lang.T(ok + " element(s) updated.", ok + " . ")
                : Lang.T(ok + " updated, " + fail + " skipped.", ok + " ," + fail + " .");
            // Only the six most frequent error lines are listed, each with its count.
            if (fail > 0) Summary += Environment.NewLine + string.Join(Environment.NewLine, errors.OrderByDescending(x => x.Value).Take(6).Select(x => x.Key + " × " + x.Value));
            Applied?.Invoke(Summary);
        }

        /// <summary>
        /// Changes level and offset together so the element's absolute height stays put. Example:
        /// old level at 3.0 ft, target at 10.0 ft, offset 1.0 ft; deltaElevation is 3.0 - 10.0 =
        /// -7.0, the new offset is 1.0 + -7.0 = -6.0, and 10.0 + -6.0 = 4.0 matches the old 3.0 +
        /// 1.0.
        /// </summary>
        private static void ApplyKeepingOffset(Document doc, Element ele, RelevelRow row, Level targetLevel)
        {
            // Preserve inserts and host in place by modifying parameters only.
            Parameter pLevel = ele.get_Parameter(row.LevelBip);
            if (pLevel == null || pLevel.IsReadOnly) throw new InvalidOperationException(Lang.T("Level parameter is read-only.", ""));

            Level? oldLevel = doc.GetElement(pLevel.AsElementId()) as Level;
            // A level parameter that no longer resolves to a Level is treated as elevation zero.
            double deltaElevation = (oldLevel?.Elevation ?? 0.0) - targetLevel.Elevation;
            
            Parameter? pOffset = row.OffsetBip != BuiltInParameter.INVALID ? ele.get_Parameter(row.OffsetBip) : null;
            double oldOffset = pOffset?.AsDouble() ?? 0.0;

            // Revit stores lengths in feet; 304.8 converts them to millimetres for the log.
            Log($"[EleId:{ele.Id}] [Category:{ele.Category?.Name}] [Role:{row.Role}] Old Level: [{oldLevel?.Name}|E:{(oldLevel?.Elevation ?? 0) * 304.8:0.###}mm] => New Level: [{targetLevel.Name}|E:{targetLevel.Elevation * 304.8:0.###}mm] (DeltaElevation:{deltaElevation * 304.8:0.###}mm, OldOffset:{oldOffset * 304.8:0.###}mm)");

            // Lock down insert coordinates in world coordinates to prevent flying away during host changes.
            var insertSnapshots = CaptureInserts(doc, ele);
            
            pLevel.Set(targetLevel.Id);

            // Keep physical effect: subtract the level change so the host top/base absolute geometry does not move.
            if (pOffset != null && !pOffset.IsReadOnly)
            {
                pOffset.Set(oldOffset + deltaElevation);
            }

            // Restore insert absolute world coordinates.
            RestoreInserts(doc, insertSnapshots);
        }

        /// <summary>
        /// Records a world position for each insert of a host: the location point when it has one,
        /// otherwise the minimum corner of its model bounding box. The argument flags include
        /// openings and exclude shadows, embedded walls and shared embedded inserts. Non-host
        /// elements and any failure give an empty or partial batch, which RestoreInserts treats as
        /// nothing to do.
        /// </summary>
        private static LevelMoveBatch CaptureInserts(Document doc, Element ele)
        {
            var manager = new LevelMoveBatch();
            if (!(ele is HostObject host))
            {
                Log($"   [Hosting] Element {ele.Category?.Name} is not a hosted element.");
                return manager;
            }

            try
            {
                var inserts = host.FindInserts(true, false, false, false);
                Log($"   [Snapshot] Host EleId:{ele.Id}: capturing absolute world coordinates for {inserts.Count} host-bound insert component(s)...");
                
                foreach (var insertId in inserts)
                {
                    var insEle = doc.GetElement(insertId);
                    if (insEle == null) continue;
                    string insCat = insEle.Category?.Name ?? "unknown";

                    if (insEle.Location is LocationPoint locPt && locPt.Point != null)
                    {
                        manager.Points[insertId] = locPt.Point;
                        Log($"      -> Cached PointBased Insert EleId:{insertId} [{insCat}]: Abs World Coord X={locPt.Point.X * 304.8:0.###}mm, Y={locPt.Point.Y * 304.8:0.###}mm, Z={locPt.Point.Z * 304.8:0.###}mm");
                    }
                    else
                    {
                        var bbox = insEle.get_BoundingBox(null);
                        if (bbox != null)
                        {
                            manager.BoundingBoxes[insertId] = bbox.Min;
                            Log($"      -> Cached BBoxBased Insert EleId:{insertId} [{insCat}]: Abs World Minimum Bound X={bbox.Min.X * 304.8:0.###}mm, Y={bbox.Min.Y * 304.8:0.###}mm, Z={bbox.Min.Z * 304.8:0.###}mm");
                        }
                        else
                        {
                            Log($"      -> Cached BBoxBased Insert EleId:{insertId} [{insCat}]: No visual bounding boxes returned.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"   [Hosting Error] Failed to collect insert snapshots: {ex.Message}");
            }

            return manager;
        }

        private static void RestoreInserts(Document doc, LevelMoveBatch? manager)
        {
            // Skipping early avoids a regenerate when the host had no inserts.
            if (manager == null || manager.Count == 0) return;

            // Regenerating first makes the inserts' locations and bounding boxes reflect the
            // host's new level before they are compared with the snapshot.
            doc.Regenerate();

            foreach (var kvp in manager.Points)
            {
                try
                {
                    var ele = doc.GetElement(kvp.Key);
                    var locPt = ele?.Location as LocationPoint;
                    if (locPt != null && locPt.Point != null)
                    {
                        XYZ currPoint = locPt.Point;
                        // Positions already equal within Revit's tolerance are left alone so
                        // unmoved inserts are not touched.
                        if (!currPoint.IsAlmostEqualTo(kvp.Value))
                        {
                            locPt.Point = kvp.Value;
                            Log($"      -> Moved PointBased Insert EleId:{kvp.Key} from drifted Z={currPoint.Z * 304.8:0.###}mm back to world Z={kvp.Value.Z * 304.8:0.###}mm");
                        }
                        else
                        {
                            Log($"      -> PointBased Insert EleId:{kvp.Key} already at world coordinates.");
                        }
                    }
                    else
                    {
                        Log($"      -> Skipped EleId:{kvp.Key} (PointBased location is null).");
                    }
                }
                catch (Exception ex)
                {
                    Log($"      -> Failed to move PointBased Insert EleId:{kvp.Key}: {ex.Message}");
                }
            }

            foreach (var kvp in manager.BoundingBoxes)
            {
                try
                {
                    var ele = doc.GetElement(kvp.Key);
                    if (ele == null)
                    {
                        Log($"      -> Skipped EleId:{kvp.Key} (Element not found).");
                        continue;
                    }

                    var bbox = ele.get_BoundingBox(null);
                    if (bbox == null)
                    {
                        Log($"      -> Skipped EleId:{kvp.Key} (No bounding box returned).");
                        continue;
                    }

                    // The translation is the captured corner minus the current one; a captured Z
                    // of 10.0 ft against a current 12.5 ft gives a move of (0, 0, -2.5).
                    XYZ delta = kvp.Value - bbox.Min;
                    // Drift below 1e-06 ft is ignored as numeric noise.
                    if (delta.GetLength() > 1e-06)
                    {
                        ElementTransformUtils.MoveElement(doc, kvp.Key, delta);
                        Log($"      -> Moved BBoxBased Insert EleId:{kvp.Key} from drifted Z={bbox.Min.Z * 304.8:0.###}mm back to world Z={kvp.Value.Z * 304.8:0.###}mm. Applied translation vector: [X:{delta.X * 304.8:0.###}mm, Y:{delta.Y * 304.8:0.###}mm, Z:{delta.Z * 304.8:0.###}mm]");
                    }
                    else
                    {
                        Log($"      -> BBoxBased Insert EleId:{kvp.Key} already at world coordinates.");
                    }
                }
                catch (Exception ex)
                {
                    Log($"      -> Failed to move BBoxBased Insert EleId:{kvp.Key}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Used for point- and curve-based elements, which have no offset to adjust; instead the
        /// location is recorded, the level is changed, and the old location is written back so the
        /// element stays where it was in world space.
        /// </summary>
        private static void ApplyRelocating(Document doc, Element ele, RelevelRow row, Level targetLevel)
        {
            Parameter pLevel = ele.get_Parameter(row.LevelBip);
            if (pLevel == null || pLevel.IsReadOnly) throw new InvalidOperationException(Lang.T("Level parameter is read-only.", ""));

            XYZ? oldPoint = (ele.Location as LocationPoint)?.Point;
            Curve? oldCurve = (ele.Location as LocationCurve)?.Curve;

            pLevel.Set(targetLevel.Id);
            // The regenerate applies the level change before the location is restored; otherwise
            // the restore could be overwritten by the level change.
            doc.Regenerate();

            // A point location takes precedence; the curve is restored only for elements without
            // one.
            if (oldPoint != null)
            {
                var locPt = ele.Location as LocationPoint;
                if (locPt != null) locPt.Point = oldPoint;
            }
            else if (oldCurve != null)
            {
                var locCurve = ele.Location as LocationCurve;
                if (locCurve != null) locCurve.Curve = oldCurve;
            }
        }

        private static void IncrementCount(Dictionary<string, int> map, string key)
        {
            // An empty message still gets counted under a generic label rather than being lost.
            if (string.IsNullOrEmpty(key)) key = Lang.T("unknown error", "");
            if (!map.ContainsKey(key)) map[key] = 0;
            map[key]++;
        }

        /// <summary>
        /// One level parameter of a category: Label becomes the row's Role, OffsetBip pairs it with
        /// an offset parameter or INVALID, and Mech picks the apply strategy.
        /// </summary>
        private class LevelParamSpec
        {
            public string Label = string.Empty;
            public BuiltInParameter LevelBip;
            public BuiltInParameter OffsetBip;
            public LevelMech Mech;
        }

        /// <summary>
        /// One element bound to one level through one spec; CollectRows groups these into rows.
        /// </summary>
        private class ElementLevelBinding
        {
            public ElementId ElementId = ElementId.InvalidElementId;
            public string CategoryName = string.Empty;
            public LevelParamSpec Spec = new LevelParamSpec();
            public ElementId LevelId = ElementId.InvalidElementId;
        }

        /// <summary>
        /// Insert snapshots for one host, keyed by insert id so a repeated id keeps only its last
        /// position; Count covers both kinds.
        /// </summary>
        private class LevelMoveBatch
        {
            public int Count => Points.Count + BoundingBoxes.Count;
            public Dictionary<ElementId, XYZ> Points = new Dictionary<ElementId, XYZ>();
            public Dictionary<ElementId, XYZ> BoundingBoxes = new Dictionary<ElementId, XYZ>();
        }
    }
}
