/*
 * Converts a caller-supplied list of Revit ceilings into floors when Revit runs this
 * external-event handler. Execute first adds the Floor category to every project-parameter binding
 * that already covers Ceilings. Then, for each ceiling, it finds or creates a floor type sized to
 * the ceiling's thickness, reads the ceiling's sketch loops, moves them to the ceiling's bottom
 * elevation and groups them into outer boundaries with holes. Each group becomes one floor with
 * openings. The ceiling is deleted only once at least one floor exists, and its recorded joins and
 * void cuts are then re-applied to the new floors. Each model change runs in its own transaction,
 * so a failure is confined to that step or that ceiling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.DivideCeiling.Models;
using QUANOVIO.DivideFloor.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.DivideCeiling.Events
{
    /// <summary>
    /// IExternalEventHandler สำหรับ Convert Ceiling → Floor
    /// สร้าง Floor ใหม่เหนือ Ceiling เดิม แล้วลบ Ceiling
    /// </summary>
    public class ConvertCeilingsHandler : IExternalEventHandler
    {
        /// <summary>
        /// Ceilings to convert, read only by Execute; set it before the event runs. Entries whose
        /// Id no longer resolves to a Ceiling are logged and skipped.
        /// </summary>
        public List<CeilingData> TargetCeilings { get; set; } = new List<CeilingData>();
        /// <summary>
        /// Called once at the end of Execute with one FloorData per created floor. The list is
        /// empty when nothing converted, and it is still delivered.
        /// </summary>
        public Action<List<FloorData>> OnConverted { get; set; }
        public Action<string> OnError { get; set; }
        /// <summary>
        /// Receives a bilingual "n/total" message before each ceiling is processed, including
        /// ceilings that are later skipped.
        /// </summary>
        public Action<string> OnProgress { get; set; }

        // ─── Debug log ─────────────────────────────────────────────
        private static readonly string DebugLogPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SOLTELIN", "ConvertCeiling_debug.log");

        /// <summary>
        /// Built-in parameters that CopyOverridesFromCeiling never copies, even when writable:
        /// identity, type, design option and phase values belong to the new floor itself.
        /// </summary>
        private static readonly HashSet<BuiltInParameter> ReadOnlyBuiltIn =
            new HashSet<BuiltInParameter>
            {
                BuiltInParameter.IFC_GUID,
                BuiltInParameter.ELEM_TYPE_PARAM,
                BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM,
                BuiltInParameter.SYMBOL_ID_PARAM,
                BuiltInParameter.DESIGN_OPTION_ID,
                BuiltInParameter.PHASE_CREATED,
                BuiltInParameter.PHASE_DEMOLISHED,
            };

        /// <summary>
        /// Writes only when the shared diagnostic switch is on. Each line gets a millisecond
        /// timestamp, and any I/O failure is swallowed, so logging can never interrupt a
        /// conversion.
        /// </summary>
        private static void Log(string msg)
        {
            if (!QUANOVIO.Shared.DiagLog.Enabled) return;
            try
            {
                string line = $"[{DateTime.Now:HH:mm:ss.fff}] {msg}";
                System.IO.File.AppendAllText(DebugLogPath, line + Environment.NewLine);
            }
            catch { }
        }

        // ─── Floor overrides ────────────────────────────────────────

        /// <summary>
        /// Copies every writable Ceiling parameter onto the Floor parameter of the same name,
        /// skipping read-only values and identity/phase parameters.
        ///</summary>
        private static void CopyOverridesFromCeiling(Ceiling ceiling, Floor floor)
        {
            // The outer catch guards enumeration of the parameter set. The inner catch lets one
            // failing Set skip just that parameter without stopping the copy.
            try
            {
                foreach (Parameter ceilingParam in ceiling.Parameters)
                {
                    // Read-only and value-less parameters cannot be transferred, so they are
                    // dropped before any name lookup.
                    if (ceilingParam.IsReadOnly) continue;
                    if (ceilingParam.StorageType == StorageType.None) continue;
                    // Only built-in parameters carry an InternalDefinition. Shared and project
                    // parameters pass this check and are copied when the floor has them.
                    if (ceilingParam.Definition is InternalDefinition intDef
                        && ReadOnlyBuiltIn.Contains(intDef.BuiltInParameter)) continue;

                    // Matching is by display name, so a Ceiling parameter reaches the Floor only
                    // if a parameter of the same name exists and is writable there.
                    var floorParam = floor.LookupParameter(ceilingParam.Definition.Name);
                    if (floorParam == null || floorParam.IsReadOnly) continue;

                    try
                    {
                        // Values are copied raw per storage type, with no unit conversion; both
                        // sides are assumed to hold the same kind of value under the same name.
                        switch (ceilingParam.StorageType)
                        {
                            case StorageType.Double:     floorParam.Set(ceilingParam.AsDouble());    break;
                            case StorageType.Integer:    floorParam.Set(ceilingParam.AsInteger());   break;
                            case StorageType.String:     floorParam.Set(ceilingParam.AsString());    break;
                            case StorageType.ElementId:  floorParam.Set(ceilingParam.AsElementId()); break;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds the Floor category to every instance binding that covers Ceilings but not Floors,
        /// so the converted Floors carry the same project parameters.
        /// </summary>
        private static void EnableFloorVisibilityForCeilingBindings(Document doc)
        {
            // Any exception from the whole routine is logged and swallowed, so Execute goes on
            // converting even if parameter bindings cannot be widened.
            try
            {
                var floorCat   = Category.GetCategory(doc, BuiltInCategory.OST_Floors);
                var ceilingCat = Category.GetCategory(doc, BuiltInCategory.OST_Ceilings);
                // Both categories are needed to test and extend bindings; if either cannot be
                // resolved, nothing is changed.
                if (floorCat == null || ceilingCat == null) return;

                var bindingMap = doc.ParameterBindings;

                // Collect first, then modify after the loop:
                // ReInsert during iteration breaks DefinitionBindingMapIterator.
                var pendingUpdates = new List<KeyValuePair<Definition, InstanceBinding>>();

                // Reset puts the iterator before the first entry, so the first MoveNext lands on
                // the first binding.
                var iterator = bindingMap.ForwardIterator();
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    // Type bindings are ignored; only instance parameters are extended, because
                    // the floors are instances.
                    var binding = iterator.Current as InstanceBinding;
                    if (binding == null) continue;
                    var cats = binding.Categories;
                    if (cats == null) continue;
                    // A binding qualifies only if it covers Ceilings and does not yet cover
                    // Floors. For example, {Ceilings, Walls} becomes {Ceilings, Walls, Floors},
                    // while {Floors} or {Ceilings, Floors} stays as it is.
                    if (!cats.Contains(ceilingCat)) continue;
                    if (cats.Contains(floorCat)) continue;   // already has floor – skip
                    pendingUpdates.Add(new KeyValuePair<Definition, InstanceBinding>(iterator.Key, binding));
                }

                // With nothing to change, no transaction is opened and the model stays untouched.
                if (pendingUpdates.Count == 0)
                    return;

                using var tx = new Transaction(doc, "Divide Floor : แสดง Floor ใน Schedule");
                tx.Start();
                int updated = 0;
                // Build a fresh CategorySet with the existing categories plus Floor,
                // then ReInsert a fresh InstanceBinding for the definition.
                foreach (var kvp in pendingUpdates)
                {
                    try
                    {
                        // A new CategorySet is built rather than editing the existing binding's
                        // set; it keeps every original category and then adds Floor.
                        var newCats = doc.Application.Create.NewCategorySet();
                        foreach (Category c in kvp.Value.Categories)
                            newCats.Insert(c);
                        newCats.Insert(floorCat);

                        var freshBinding = doc.Application.Create.NewInstanceBinding(newCats);
                        // ReInsert replaces the binding for the same definition. A false result is
                        // not counted but is also not treated as an error.
                        var ok = bindingMap.ReInsert(kvp.Key, freshBinding);
                        if (ok) updated++;
                    }
                    catch (Exception ex)
                    {
                        Log($"  EnableCeilingVis — definition '{kvp.Key?.Name}' failed: {ex.Message}");
                    }
                }
                // One transaction holds all rebinds. A per-definition exception is logged and
                // skipped, so the other definitions still commit together.
                TxCheck.CommitOrThrow(tx);
                Log($"EnableCeilingVisibility เสร็จ: อัปเดต {updated}/{pendingUpdates.Count} bindings");
            }
            catch (Exception ex)
            {
                Log($"EnableCeilingVisibility exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Check if a BoundingBoxXYZ overlaps with another, with tolerance.
        /// </summary>
        private static bool BoundingBoxIntersects(BoundingBoxXYZ bb1, BoundingBoxXYZ bb2)
        {
            // A missing box on either side counts as no overlap, so a join or void is not
            // transferred when either element has no geometry box.
            if (bb1 == null || bb2 == null) return false;

            // The 0.1 slack, in Revit's internal feet, lets boxes that just touch or miss by a
            // sliver still count as overlapping.
            double tolerance = 0.1; // for floating point comparison

            // Check X overlap
            if (bb1.Max.X + tolerance < bb2.Min.X || bb1.Min.X - tolerance > bb2.Max.X)
                return false;

            // Check Y overlap
            if (bb1.Max.Y + tolerance < bb2.Min.Y || bb1.Min.Y - tolerance > bb2.Max.Y)
                return false;

            // Z is never compared: a joined element or void anywhere above or below the floor
            // qualifies as long as its footprint overlaps in plan.
            return true;
        }

        // ═══════════════════════════════════════════════════════════
        // IExternalEventHandler
        // ═══════════════════════════════════════════════════════════

        public void Execute(UIApplication app)
        {
            // Assumes an active document is open; Execute reads it directly.
            var uiDoc = app.ActiveUIDocument;
            var doc   = uiDoc.Document;
            var convertedResults = new List<FloorData>();

            // The log folder is created before the first Log call so AppendAllText has a place to
            // write. A failure here is ignored and only costs log lines.
            try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DebugLogPath)); } catch { }
            Log($"=== ConvertCeilingsHandler Execute: {TargetCeilings.Count} ceilings ===");
            // Runs once per Execute, before any floor exists, and in its own committed
            // transaction.
            EnableFloorVisibilityForCeilingBindings(doc);

            int progress = 0;

            // Each ceiling is handled independently. The try below catches any unexpected
            // exception, logs it and moves on to the next ceiling.
            foreach (var ceilingData in TargetCeilings)
            {
                progress++;
                OnProgress?.Invoke(Lang.T(
                    $"Converting {progress}/{TargetCeilings.Count}...",
                    $"กำลังแปลง {progress}/{TargetCeilings.Count}..."));

                // The element may have been deleted or changed since TargetCeilings was filled,
                // hence the type check.
                var ceiling = doc.GetElement(ceilingData.Id) as Ceiling;
                if (ceiling == null)
                {
                    Log($"  [{ceilingData.Id}] skip: element not found");
                    continue;
                }

                try
                {
                    // ดึง CeilingType ของ Ceiling เดิม
                    CeilingType ceilingType = null;
                    try
                    {
                        ceilingType = ceiling.Document.GetElement(ceiling.GetTypeId()) as CeilingType;
                    }
                    catch { }
                    // Floor type names are derived from the ceiling type name: a ceiling type "X"
                    // gives "floor_X". Without a readable type, the name is
                    // "floor_ceiling_converted".
                    string ceilingTypeName = ceilingType?.Name ?? "ceiling_converted";
                    string floorTypeName = "floor_" + ceilingTypeName;

                    // Thickness is in feet. 0.1 is used when the ceiling type or its compound
                    // structure is missing, or reading its width fails.
                    double floorThickness = 0.1; // default 30mm
                    try
                    {
                        // The ceiling type's total compound-structure width becomes the target
                        // thickness that a duplicated floor type is scaled to.
                        double? w = ceilingType?.GetCompoundStructure()?.GetWidth();
                        floorThickness = w ?? 0.1;
                    }
                    catch { }
                    Log($"  [{ceilingData.Id}] CeilingTypeName={ceilingTypeName}, thickness={floorThickness:F4}");

                    // หา FloorType ที่มีชื่อตาม Ceiling type หรือใช้ FloorType แรกที่มีอยู่
                    var floorType = FindOrCreateFloorType(doc, floorTypeName, floorThickness);
                    // A null here means the project has no FloorType at all, or duplicating one
                    // failed; the ceiling is left in place.
                    if (floorType == null)
                    {
                        Log($"  [{ceilingData.Id}] skip: no FloorType found or created");
                        continue;
                    }

                    // Loops come from the ceiling's sketch. Holes arrive as separate loops and are
                    // sorted out by GroupLoopsByContainment below.
                    var profileCurves = GetCeilingProfileCurves(doc, ceiling);
                    if (profileCurves == null || profileCurves.Count == 0)
                    {
                        Log($"  [{ceilingData.Id}] skip: no profile curves");
                        continue;
                    }
                    Log($"  [{ceilingData.Id}] profile loops: {profileCurves.Count}");

                    // The floor is hosted on the ceiling's own level, so a ceiling without a valid
                    // level cannot be converted.
                    var floorLevel = doc.GetElement(ceiling.LevelId) as Level;
                    if (floorLevel == null)
                    {
                        Log($"  [{ceilingData.Id}] skip: no Level");
                        continue;
                    }

                    // This offset is written to the floor's height-above-level parameter later.
                    // floorElevation below, by contrast, only places the sketch curves.
                    double heightOffset = GetCeilingHeightOffsetFromLevel(ceiling);
                    Log($"  [{ceilingData.Id}] Level={floorLevel.Name}, HeightOffset={heightOffset:F4}");

                    // The ceiling's bounding-box bottom is preferred as the elevation. Level
                    // elevation plus the offset is used if the box is missing or reading it
                    // throws.
                    double floorElevation = 0;
                    try
                    {
                        var ceilingBB = ceiling.get_BoundingBox(null);
                        floorElevation = ceilingBB != null ? ceilingBB.Min.Z : floorLevel.Elevation + heightOffset;
                    }
                    catch
                    {
                        floorElevation = floorLevel.Elevation + heightOffset;
                    }

                    // Update profile curves to match floor elevation, grouped into outer boundary + holes
                    var loopGroups = GroupLoopsByContainment(UpdateProfileCurvesElevation(profileCurves, floorElevation));
                    // Each group becomes one Floor: its largest loop is the boundary and the rest
                    // become openings.
                    Log($"  [{ceilingData.Id}] floor groups: {loopGroups.Count}");

                    // Handle Voids: check for joined elements and void instances
                    var joinedElementIds = new List<(ElementId ElementId, bool IsCutting)>();
                    // Joins and void cuts are recorded now, while the ceiling still exists,
                    // because after it is deleted they can no longer be read from it.
                    var voidInstances = new List<ElementId>();

                    try
                    {
                        // A failure anywhere in join discovery leaves the list as far as it got;
                        // the conversion goes on with fewer or no joins to transfer.
                        var joinedIds = Autodesk.Revit.DB.JoinGeometryUtils.GetJoinedElements(doc, ceiling);
                        foreach (var joinedId in joinedIds)
                        {
                            var joinedElem = doc.GetElement(joinedId);
                            if (joinedElem != null)
                            {
                                bool isCutting = false;
                                try
                                {
                                    // Records which side cut the ceiling, so the same cut
                                    // direction can be restored on each floor after rejoining.
                                    isCutting = Autodesk.Revit.DB.JoinGeometryUtils.IsCuttingElementInJoin(doc, joinedElem, ceiling);
                                }
                                catch { }

                                // Only joined elements that still resolve are kept, each paired
                                // with its original cutting direction.
                                joinedElementIds.Add((joinedId, isCutting));
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        // Void cuts are queried only when the ceiling reports it can be cut by
                        // void instances.
                        if (Autodesk.Revit.DB.InstanceVoidCutUtils.CanBeCutWithVoid(ceiling))
                        {
                            var cuttingVoids = Autodesk.Revit.DB.InstanceVoidCutUtils.GetCuttingVoidInstances(ceiling);
                            if (cuttingVoids != null && cuttingVoids.Count > 0)
                            {
                                voidInstances.AddRange(cuttingVoids);
                            }
                        }
                    }
                    catch { }

                    // Logged only when something was found, to keep the log short for plain
                    // ceilings.
                    if (joinedElementIds.Count > 0 || voidInstances.Count > 0)
                    {
                        Log($"  [{ceilingData.Id}] found {joinedElementIds.Count} joined elements, {voidInstances.Count} void instances");
                    }

                    // Create one Floor per loop group; inner loops become openings
                    var float_list = new List<Floor>();

                    // A failure in one group skips only that group (the continue statements below
                    // move to the next group); the other groups can still yield floors.
                    foreach (var profileLoops in loopGroups)
                    {
                        // Find largest loop (outer boundary for this Floor)
                        var sortedLoops = profileLoops.OrderByDescending(l => GetLoopArea(l)).ToList();
                        // The largest loop by shoelace area is the floor boundary; all remaining
                        // loops of the group are treated as holes.
                        var outerLoop = sortedLoops.First();
                        var innerLoops = sortedLoops.Skip(1).ToList();

                        // Stays null unless the creation transaction commits, which is what gates
                        // the openings step below.
                        Floor newFloor = null;

                        // Each floor is created and committed in its own transaction, so one
                        // failed group does not undo floors already made for this ceiling.
                        using (var tx = new Transaction(doc, $"10xRevit: Convert Ceiling {ceilingData.Id} to Floor"))
                        {
                            try
                            {
                                tx.Start();

                                // Warnings are deleted during commit so they do not block it;
                                // errors are left for Revit to handle.
                                var failureOptions = tx.GetFailureHandlingOptions();
                                failureOptions.SetFailuresPreprocessor(new WarningDismisser());
                                // Clearing failures after rollback keeps a rolled-back floor from
                                // leaving failure messages behind.
                                failureOptions.SetClearAfterRollback(true);
                                tx.SetFailureHandlingOptions(failureOptions);

                                // Create Floor using outer boundary
                                var curveArray = new CurveArray();
                                // Only the outer loop forms the floor boundary; holes are cut
                                // later as openings in a separate transaction.
                                foreach (Curve curve in outerLoop)
                                    curveArray.Append(curve);

                                // The NewFloor(CurveArray, FloorType, Level, bool) overload is
                                // looked up by reflection. The false argument creates a
                                // non-structural floor.
                                var factoryDoc = doc.Create;
                                var mNewFloor = factoryDoc.GetType().GetMethod("NewFloor",
                                    new[] { typeof(CurveArray), typeof(FloorType), typeof(Level), typeof(bool) });
                                if (mNewFloor != null)
                                    newFloor = mNewFloor.Invoke(factoryDoc, new object[] { curveArray, floorType, floorLevel, false }) as Floor;
                                // Null covers both cases: the overload was not found, or the call
                                // returned no Floor. Either way this group is rolled back and
                                // skipped.
                                if (newFloor == null)
                                {
                                    TxCheck.RollBackIfOpen(tx);
                                    Log($"  [{ceilingData.Id}] NewFloor threw in nested Transaction — did not roll back, continuing");
                                    continue;
                                }

                                // Set height offset to match Ceiling's offset from Level
                                var floorHeightParam = newFloor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                                // The floor is placed relative to its level by this offset,
                                // matching the ceiling's offset from the same level.
                                floorHeightParam?.Set(heightOffset);

                                // Copy override parameters
                                CopyOverridesFromCeiling(ceiling, newFloor);

                                // Commit floor creation
                                var status = tx.Commit();
                                // A commit that is rolled back (for example, by an unresolved
                                // error) leaves no floor, so newFloor is reset to keep the
                                // openings step from using it.
                                if (status != TransactionStatus.Committed)
                                {
                                    Log($"  [{ceilingData.Id}] Transaction status: {status}");
                                    newFloor = null;
                                    continue;
                                }

                                Log($"  [{ceilingData.Id}] created Floor {newFloor.Id}");
                                // Only committed floors are collected; this list decides whether
                                // the ceiling may be deleted and is also used for rollback.
                                float_list.Add(newFloor);
                            }
                            catch (Exception ex)
                            {
                                Log($"  [{ceilingData.Id}] exception during creation: {ex.Message}");
                                // The rollback is guarded by status because the exception may have
                                // come after the commit, or before Start.
                                if (tx.GetStatus() == TransactionStatus.Started)
                                {
                                    TxCheck.RollBackIfOpen(tx);
                                }
                                continue;
                            }
                        }

                        // Create voids (subtract inner loops) inside separate transaction
                        if (newFloor != null && innerLoops.Count > 0)
                        {
                            // Openings are cut after the floor commits. If this transaction fails,
                            // the floor remains without holes rather than being lost.
                            using (var tx = new Transaction(doc, $"10xRevit: Create Voids for {ceilingData.Id}"))
                            {
                                try
                                {
                                    tx.Start();
                                    var failureOptions = tx.GetFailureHandlingOptions();
                                    failureOptions.SetFailuresPreprocessor(new WarningDismisser());
                                    failureOptions.SetClearAfterRollback(true);
                                    tx.SetFailureHandlingOptions(failureOptions);

                                    // Each hole is attempted on its own. A hole that fails is
                                    // skipped silently, and the remaining holes are still cut.
                                    foreach (var innerLoop in innerLoops)
                                    {
                                        try
                                        {
                                            var voidCurveArray = new CurveArray();
                                            foreach (Curve curve in innerLoop)
                                                voidCurveArray.Append(curve);
                                            // The false argument marks the opening profile as not
                                            // perpendicular to the face, so it is cut along the
                                            // floor's own sketch plane.
                                            doc.Create.NewOpening(newFloor, voidCurveArray, false);
                                        }
                                        catch { }
                                    }
                                    TxCheck.CommitOrThrow(tx);
                                }
                                catch
                                {
                                    if (tx.GetStatus() == TransactionStatus.Started)
                                    {
                                        TxCheck.RollBackIfOpen(tx);
                                    }
                                }
                            }
                        }
                    }

                    // The ceiling is kept when no group produced a floor, so a failed conversion
                    // leaves the model as it was.
                    if (float_list.Count == 0)
                    {
                        Log($"  [{ceilingData.Id}] skip: no Floors created");
                        continue;
                    }

                    // === Delete the original Ceiling before transferring joins and voids ===
                    bool ceilingDeleted = false;
                    // Deletion happens only after all of this ceiling's floors exist, and runs in
                    // its own transaction.
                    using (var tx = new Transaction(doc, $"10xRevit: Delete Ceiling {ceilingData.Id}"))
                    {
                        try
                        {
                            tx.Start();
                            // Dismiss warnings and resolve errors so the Delete can commit.
                            var failureOptions = tx.GetFailureHandlingOptions();
                            // The delete transaction uses the resolver that also applies Revit's
                            // default fix to resolvable errors, not only the warning dismisser
                            // used elsewhere.
                            failureOptions.SetFailuresPreprocessor(new FailureResolver());
                            failureOptions.SetClearAfterRollback(true);
                            tx.SetFailureHandlingOptions(failureOptions);

                            // Deleting the ceiling also removes its dependent elements, such as
                            // its sketch.
                            doc.Delete(ceiling.Id);
                            var status = tx.Commit();
                            // Only a committed delete counts. Any other status sends this ceiling
                            // down the rollback path below.
                            ceilingDeleted = (status == TransactionStatus.Committed);
                            if (!ceilingDeleted)
                                Log($"  [{ceilingData.Id}] Delete transaction: {status}");
                        }
                        catch (Exception ex)
                        {
                            Log($"  [{ceilingData.Id}] Delete FAILED: {ex.Message}");
                            if (tx.GetStatus() == TransactionStatus.Started)
                                TxCheck.RollBackIfOpen(tx);
                        }
                    }

                    // If the ceiling survived, the new floors are removed so the model does not
                    // end up with both a ceiling and a floor for the same area.
                    if (!ceilingDeleted)
                    {
                        // Delete failed — roll back the Floors we just created under a fresh tx
                        Log($"  [{ceilingData.Id}] ROLLBACK: deleting {float_list.Count} Floors (Ceiling restore failed)");
                        using (var tx = new Transaction(doc, $"10xRevit: Rollback Floors {ceilingData.Id}"))
                        {
                            try
                            {
                                tx.Start();
                                // Every floor created for this ceiling is deleted; if any delete
                                // throws, the whole rollback transaction is undone.
                                foreach (var floor in float_list)
                                    doc.Delete(floor.Id);
                                TxCheck.CommitOrThrow(tx);
                            }
                            catch
                            {
                                if (tx.GetStatus() == TransactionStatus.Started)
                                    TxCheck.RollBackIfOpen(tx);
                            }
                        }
                        // Rolled-back floors are not reported in convertedResults.
                        continue;
                    }

                    // === Ceiling gone, now propagate joins + void instances onto Floors ===
                    if (joinedElementIds.Count > 0 || voidInstances.Count > 0)
                    {
                        // All joins and void cuts for this ceiling's floors share one transaction;
                        // a failure undoes the whole transfer but keeps the floors.
                        using (var tx = new Transaction(doc, $"10xRevit: Transfer Joins/Voids {ceilingData.Id}"))
                        {
                            try
                            {
                                tx.Start();
                                var failureOptions = tx.GetFailureHandlingOptions();
                                // Failures are not cleared after rollback here, unlike the
                                // creation and delete transactions.
                                failureOptions.SetFailuresPreprocessor(new WarningDismisser());
                                tx.SetFailureHandlingOptions(failureOptions);

                                // These counts are used only for the log line after commit.
                                int joinCount = 0, voidCount = 0;

                                foreach (var floor in float_list)
                                {
                                    if (floor == null) continue;
                                    // A floor can have several loop groups, so each floor is
                                    // matched only against elements whose plan footprint overlaps
                                    // it.
                                    var floorBB = floor.get_BoundingBox(null);

                                    // 1. Re-attach join geometry
                                    foreach (var (elementId, isCutting) in joinedElementIds)
                                    {
                                        // A joined element that was deleted along with the
                                        // ceiling, or otherwise no longer resolves, is skipped.
                                        Element joinedElem = doc.GetElement(elementId);
                                        if (joinedElem == null) continue;
                                        var joinedBB = joinedElem.get_BoundingBox(null);
                                        // With 0.1 ft of slack in X and Y, only elements near this
                                        // floor are rejoined; a joined element far from a given
                                        // floor is not forced onto it.
                                        if (!BoundingBoxIntersects(floorBB, joinedBB)) continue;

                                        try
                                        {
                                            // Joining an already-joined pair would throw, so
                                            // existing joins are left as they are and not counted.
                                            if (!Autodesk.Revit.DB.JoinGeometryUtils.AreElementsJoined(doc, floor, joinedElem))
                                            {
                                                Autodesk.Revit.DB.JoinGeometryUtils.JoinGeometry(doc, floor, joinedElem);
                                                joinCount++;

                                                try
                                                {
                                                    var isCuttingNow = Autodesk.Revit.DB.JoinGeometryUtils.IsCuttingElementInJoin(doc, joinedElem, floor);
                                                    // If the new join cuts the other way from the
                                                    // recorded one, switching restores it. For example,
                                                    // a wall that cut the ceiling will also cut the
                                                    // floor.
                                                    if (isCuttingNow != isCutting)
                                                    {
                                                        Autodesk.Revit.DB.JoinGeometryUtils.SwitchJoinOrder(doc, joinedElem, floor);
                                                    }
                                                }
                                                catch { }
                                            }
                                        }
                                        catch { }
                                    }

                                    // 2. Transfer void instances
                                    foreach (var voidId in voidInstances)
                                    {
                                        // The void's element is resolved again because voids
                                        // recorded from the ceiling may have been removed with it.
                                        Element voidElem = doc.GetElement(voidId);
                                        if (voidElem == null) continue;
                                        var voidBB = voidElem.get_BoundingBox(null);
                                        if (!BoundingBoxIntersects(floorBB, voidBB)) continue;

                                        try
                                        {
                                            // Not every floor type accepts instance void cuts, so
                                            // the check runs per floor.
                                            if (Autodesk.Revit.DB.InstanceVoidCutUtils.CanBeCutWithVoid(floor))
                                            {
                                                // A void already cutting this floor is skipped, so
                                                // each void is added at most once per floor.
                                                if (!Autodesk.Revit.DB.InstanceVoidCutUtils.GetElementsBeingCut(voidElem).Contains(floor.Id))
                                                {
                                                    Autodesk.Revit.DB.InstanceVoidCutUtils.AddInstanceVoidCut(doc, floor, voidElem);
                                                    voidCount++;
                                                }
                                            }
                                        }
                                        catch { }
                                    }
                                }

                                // The floors stay either way; only the joins and cuts depend on
                                // this commit.
                                TxCheck.CommitOrThrow(tx);
                                Log($"  [{ceilingData.Id}] transferred {joinCount} joins, {voidCount} voids");
                            }
                            catch (Exception ex)
                            {
                                // By this point the ceiling is already deleted, so a failed
                                // transfer still counts the floors as converted.
                                Log($"  [{ceilingData.Id}] join/void transfer FAILED: {ex.Message}");
                                if (tx.GetStatus() == TransactionStatus.Started)
                                    TxCheck.RollBackIfOpen(tx);
                                // Ceiling already gone — keep Floors so user has a working result.
                            }
                        }
                    }

                    // Each committed floor is reported, including floors whose openings or join
                    // transfer failed.
                    foreach (var floor in float_list)
                    {
                        convertedResults.Add(new FloorData(floor));
                        Log($"  [{ceilingData.Id}] OK → Floor {floor.Id}");
                    }
                }
                catch (Exception ex)
                {
                    Log($"  [{ceilingData.Id}] exception: {ex.Message}");
                }
            }

            // The count is of floors, not ceilings: one ceiling can yield several floors, and
            // skipped ceilings yield none.
            Log($"=== Done: {convertedResults.Count}/{TargetCeilings.Count} floors created ===");
            // Invoked on Revit's API thread at the end of Execute, once per run.
            OnConverted?.Invoke(convertedResults);
        }

        /// <summary>
        /// หา FloorType ที่ชื่อตรงกัน หรือสร้างใหม่โดย duplicate FloorType แรกที่มีอยู่
        /// </summary>
        private static FloorType FindOrCreateFloorType(Document doc, string typeName, double targetThickness)
        {
            // ค้นหา FloorType ที่ชื่อตรงกัน
            var floorType = new FilteredElementCollector(doc)
                .OfClass(typeof(FloorType))
                .Cast<FloorType>()
                .FirstOrDefault(ft => ft.Name == typeName);

            // An existing type with the exact name is reused as is; its thickness is not compared
            // or adjusted to the ceiling.
            if (floorType != null)
            {
                Log($"  using existing FloorType '{typeName}'");
                return floorType;
            }

            // ถ้าไม่มี ให้ duplicate จาก FloorType แรก
            var sourceType = new FilteredElementCollector(doc)
                .OfClass(typeof(FloorType))
                .Cast<FloorType>()
                .FirstOrDefault();

            // The first FloorType returned by the collector is the template; its layers and
            // materials carry over to the new type.
            if (sourceType == null)
            {
                Log("  no FloorType to duplicate");
                return null;
            }

            // The duplicated FloorType must match the Ceiling thickness: scale
            // every layer width of its CompoundStructure proportionally.
            Log($"  duplicating FloorType '{sourceType.Name}' as '{typeName}'");
            // This transaction commits on its own. A created type stays in the project even if the
            // ceiling that caused it is later skipped.
            using (var tx = new Transaction(doc, $"10xRevit: Create FloorType '{typeName}'"))
            {
                try
                {
                    tx.Start();
                    // Duplicate throws if the name is already used; the catch below then logs,
                    // rolls back and returns null.
                    var newType = sourceType.Duplicate(typeName) as FloorType;
                    // A null or non-FloorType result leaves nothing to scale, so the duplicate is
                    // rolled back.
                    if (newType == null)
                    {
                        Log($"  Duplicate returned null");
                        TxCheck.RollBackIfOpen(tx);
                        return null;
                    }

                    // Scale layer widths so total == targetThickness
                    try
                    {
                        // The structure is read, changed and written back, because the copy
                        // returned by GetCompoundStructure does not change the type until
                        // SetCompoundStructure is called.
                        var cs = newType.GetCompoundStructure();
                        if (cs != null && cs.LayerCount > 0)
                        {
                            double currentWidth = cs.GetWidth();
                            // Zero or near-zero width would divide by nothing, so such a type
                            // keeps its source thickness.
                            if (currentWidth > 1e-9)
                            {
                                // Every layer is multiplied by the same factor. For example,
                                // layers of 0.2 and 0.8 ft (width 1.0) with a target of 0.1 give a
                                // scale of 0.1 and layers of 0.02 and 0.08 ft.
                                double scale = targetThickness / currentWidth;
                                for (int i = 0; i < cs.LayerCount; i++)
                                    cs.SetLayerWidth(i, cs.GetLayerWidth(i) * scale);
                                // If the scaled structure is rejected, the error is only logged
                                // and the type is still committed with its source thickness.
                                newType.SetCompoundStructure(cs);
                                Log($"  FloorType '{typeName}' scaled: {currentWidth:F4} → {targetThickness:F4} ft (factor {scale:F3})");
                            }
                        }
                    }
                    catch (Exception innerEx)
                    {
                        Log($"  thickness scale error: {innerEx.Message}");
                    }

                    TxCheck.CommitOrThrow(tx);
                    Log($"  created FloorType '{typeName}'");
                    return newType;
                }
                catch (Exception ex)
                {
                    // A null return makes Execute skip this ceiling and leave it in place.
                    Log($"  create FloorType error: {ex.GetType().Name}: {ex.Message}");
                    if (tx.GetStatus() == TransactionStatus.Started)
                    {
                        TxCheck.RollBackIfOpen(tx);
                    }
                    return null;
                }
            }
        }

        // ═══════════════════════════════════════════════════════════
        // Ceiling utilities
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Groups loops into Floors: each group starts with an outer loop and holds
        /// the loops whose center lies inside it. When every other loop is a hole
        /// directly inside the largest one, all loops form a single group.
        /// </summary>
        private static List<List<CurveLoop>> GroupLoopsByContainment(List<CurveLoop> loops)
        {
            // No loops means no groups, so Execute creates no floor for the ceiling.
            if (loops == null || loops.Count == 0)
                return new List<List<CurveLoop>>();

            // Sorting by area puts the largest loop first; both the fast path and the parity test
            // rely on that order.
            var sortedLoops = loops.OrderByDescending(l => GetLoopArea(l)).ToList();
            // The largest loop's box serves as the bound every other loop must fit inside for the
            // single-floor case.
            var referenceBounds = GetLoopBoundingBox(sortedLoops[0]);
            // Each smaller loop must fit inside the largest one's box, with 0.1 ft of slack, and
            // have its center inside the largest loop and inside no other loop. Then they all
            // become one Floor and the smaller loops become its openings.
            bool allInsideLargest = sortedLoops.Skip(1).All(l =>
            {
                // Boxes and centers are built from curve start points only, so arcs count just by
                // their endpoints.
                var b = GetLoopBoundingBox(l);
                var c = GetLoopCenter(l);
                // A smaller loop counts as a direct hole only if its box fits the largest box
                // within 0.1 ft, its center lies in the largest loop, and its center lies in no
                // other smaller loop.
                return b.minX >= referenceBounds.minX - 0.1 && b.maxX <= referenceBounds.maxX + 0.1 &&
                       b.minY >= referenceBounds.minY - 0.1 && b.maxY <= referenceBounds.maxY + 0.1 &&
                       c != null && IsPointInLoop(c, sortedLoops[0]) &&
                       !sortedLoops.Skip(1).Any(o => !ReferenceEquals(o, l) && IsPointInLoop(c, o));
            });
            // The common case of one outline with plain holes gives a single group with the
            // largest loop first.
            if (allInsideLargest)
                return new List<List<CurveLoop>> { new List<CurveLoop>(sortedLoops) };

            // Outer loops are those contained in an even number of larger loops
            var outerLoops = new List<CurveLoop>();
            // Each loop's parity flips for every strictly larger loop that contains its center.
            // For example, with outline A, hole B in A and island C in B, C flips twice and counts
            // as outer, while B flips once and does not.
            foreach (var loop in sortedLoops)
            {
                bool isInside = false;
                foreach (var other in sortedLoops)
                {
                    // Only strictly larger loops are counted, so loops of equal area never nest
                    // inside each other.
                    if (ReferenceEquals(loop, other) || !(GetLoopArea(other) > GetLoopArea(loop))) continue;
                    var center = GetLoopCenter(loop);
                    // The cheap box test runs before the ray-casting test to skip loops that
                    // cannot contain the center.
                    if (center != null && IsPointInLoopBBox(center, other) && IsPointInLoop(center, other))
                    {
                        isInside = !isInside;
                    }
                }
                if (!isInside)
                    outerLoops.Add(loop);
            }

            // Returns every loop in one group if no loop was classed as outer.
            if (outerLoops.Count == 0)
                return new List<List<CurveLoop>> { new List<CurveLoop>(sortedLoops) };

            // Each outer loop starts its own group, so islands inside holes become separate
            // floors.
            var groups = outerLoops.Select(l => new List<CurveLoop> { l }).ToList();

            // Assign each remaining loop to the smallest outer loop that contains it
            foreach (var loop in sortedLoops)
            {
                // List membership is by reference, and outer loops already lead their own groups.
                if (outerLoops.Contains(loop)) continue;
                var center = GetLoopCenter(loop);
                // A loop without points has no center and is left out of every group.
                if (center == null) continue;

                int bestIndex = -1;
                // Picking the smallest containing outer loop sends a hole to its nearest outline.
                // In the A, B, C example, B goes to A, because C is smaller than B and cannot
                // contain it.
                double bestArea = double.MaxValue;
                for (int k = 0; k < outerLoops.Count; k++)
                {
                    double area = GetLoopArea(outerLoops[k]);
                    // The candidate must be strictly larger than the hole and contain its center
                    // in both the box test and the ray-casting test.
                    if (area < bestArea && area > GetLoopArea(loop) && IsPointInLoopBBox(center, outerLoops[k]) && IsPointInLoop(center, outerLoops[k]))
                    {
                        bestArea = area;
                        bestIndex = k;
                    }
                }
                // A non-outer loop whose center lies in no larger outer loop is not added to any
                // group.
                if (bestIndex >= 0)
                    groups[bestIndex].Add(loop);
            }

            // Each group's first element is its outer loop. Execute still re-sorts by area, so the
            // order is not relied on there.
            return groups;
        }

        /// <summary>
        /// Extract all closed profile loops from the ceiling's first sketch.
        /// </summary>
        private static List<CurveLoop> GetCeilingProfileCurves(Document doc, Ceiling ceiling)
        {
            try
            {
                // The sketch is found among the ceiling's dependent elements by class filter.
                var sketchIds = ceiling.GetDependentElements(new ElementClassFilter(typeof(Sketch)));
                if (sketchIds != null && sketchIds.Count > 0)
                {
                    // Only read the FIRST sketch.
                    var sketchId = sketchIds.First();
                    // A ceiling could own more than one sketch; only the first returned is used.
                    var sketch = doc.GetElement(sketchId) as Sketch;
                    if (sketch?.Profile != null)
                    {
                        var loops = new List<CurveLoop>();
                        // Profile is CurveArrArray; each CurveArray is one
                        // closed loop, including holes.
                        foreach (CurveArray curveArr in sketch.Profile)
                        {
                            // Each CurveArray is copied into a CurveLoop so it can be moved,
                            // measured and grouped with the loop helpers.
                            var curveLoop = new CurveLoop();
                            bool isValid = true;
                            foreach (Curve curve in curveArr)
                            {
                                // Append throws when curves do not connect end to end, and such a
                                // loop is discarded whole.
                                try { curveLoop.Append(curve); }
                                catch { isValid = false; break; }
                            }
                            // Open loops cannot bound a floor or an opening, so only closed loops
                            // are kept.
                            if (isValid && !curveLoop.IsOpen())
                                loops.Add(curveLoop);
                        }
                        // Null is returned rather than an empty list when no usable loop exists;
                        // Execute treats both the same way.
                        return loops.Count > 0 ? loops : null;
                    }
                }
            }
            catch { }
            // Any exception while reading the sketch also ends here, so the ceiling is skipped.
            return null;
        }

        /// <summary>
        /// Get ceiling height offset relative to Level.
        /// Uses the bounding box bottom first, then CEILING_HEIGHTABOVELEVEL_PARAM,
        /// then any writable length parameter whose name matches.
        /// </summary>
        private static double GetCeilingHeightOffsetFromLevel(Ceiling ceiling)
        {
            // Best: bounding box bottom relative to Level.
            try
            {
                // Revit lengths are in feet, so the offset and its bounds below are in feet.
                var level = ceiling.Document.GetElement(ceiling.LevelId) as Level;
                var bb = ceiling.get_BoundingBox(null);
                if (bb != null && level != null)
                {
                    // A bounding-box bottom below its level gives a negative offset.
                    double bbOffset = bb.Min.Z - level.Elevation;
                    // Offsets from −16.4 to 164 ft are accepted. A value outside this range falls
                    // through to the parameter-based fallbacks.
                    if (bbOffset > -16.4 && bbOffset < 164) return bbOffset;
                }
            }
            catch { }

            // Fallback: CEILING_HEIGHTABOVELEVEL_PARAM.
            try
            {
                // Used when there is no bounding box or its offset is out of range.
                var heightParam = ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
                if (heightParam != null && heightParam.HasValue)
                {
                    double v = heightParam.AsDouble();
                    // The same 164 ft bound, applied symmetrically, rejects implausible stored
                    // values.
                    if (Math.Abs(v) < 164) return v;
                }
            }
            catch { }

            // Second fallback: scan all parameters by name.
            try
            {
                // The first writable Double parameter whose name contains "Height" and whose value
                // is under 164 in magnitude wins, in parameter-set order.
                foreach (Parameter p in ceiling.Parameters)
                {
                    if (p.Definition?.Name?.Contains("Height") != true) continue;
                    if (p.StorageType != StorageType.Double) continue;
                    if (p.IsReadOnly) continue;
                    double v = p.AsDouble();
                    if (Math.Abs(v) < 164) return v;
                }
            }
            catch { }

            // Used only when every source above fails; 8.202 ft is about 2.5 m.
            return 8.202; // Default ~2.5 m
        }

        /// <summary>
        /// Update profile loops to match new floor elevation.
        /// Creates new loops with updated Z coordinates.
        /// </summary>
        private static List<CurveLoop> UpdateProfileCurvesElevation(List<CurveLoop> originalLoops, double newElevation)
        {
            var updatedLoops = new List<CurveLoop>();

            // Loops map one to one and keep their order, so counts and indices stay aligned with
            // the input.
            foreach (var loop in originalLoops)
            {
                try
                {
                    // A new loop is built because transformed curves are new objects that the
                    // original loop does not hold.
                    var newLoop = new CurveLoop();
                    foreach (Curve curve in loop)
                    {
                        // Each curve is shifted by its own start Z, so curves at different heights
                        // all end up at newElevation.
                        var start = curve.GetEndPoint(0);

                        // Create new curve at (X, Y, newElevation)
                        var newCurve = curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, newElevation - start.Z)));
                        // Translation keeps endpoints joined only if each curve's start and end
                        // share a Z; otherwise Append throws and the catch keeps the original
                        // loop.
                        newLoop.Append(newCurve);
                    }
                    // On failure the untranslated loop is used, so Execute still gets one loop per
                    // input loop, some possibly at the old height.
                    updatedLoops.Add(newLoop);
                }
                catch
                {
                    // If error, use original
                    updatedLoops.Add(loop);
                }
            }

            // Returns one loop per input loop, each either moved to newElevation or left as it
            // was.
            return updatedLoops;
        }

        /// <summary>
        /// Calculate area of a loop using shoelace formula (for XY plane).
        /// </summary>
        private static double GetLoopArea(CurveLoop loop)
        {
            // Uses each curve's start point as a polygon vertex, so arcs are measured as straight
            // chords.
            var points = loop.Select(c => c.GetEndPoint(0)).ToList();
            int n = points.Count;
            // Fewer than three vertices enclose no area.
            if (n < 3) return 0;

            double area = 0;
            for (int i = 0; i < n; i++)
            {
                var p1 = points[i];
                var p2 = points[(i + 1) % n];
                // Shoelace cross terms: for the square (0,0),(10,0),(10,10),(0,10) they sum to
                // 0+100+100+0 = 200.
                area += (p1.X * p2.Y - p2.X * p1.Y);
            }
            // Absolute value makes the result independent of winding; 200 / 2 gives 100 for the
            // square above.
            return Math.Abs(area) / 2.0;
        }

        /// <summary>
        /// Get bounding box of a curve loop.
        /// Returns (minX, minY, maxX, maxY)
        /// </summary>
        private static (double minX, double minY, double maxX, double maxY) GetLoopBoundingBox(CurveLoop loop)
        {
            // Starts from extreme values so the first point sets all four bounds; an empty loop
            // returns them unchanged.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            foreach (Curve curve in loop)
            {
                // Only start points are sampled, so a bulging arc can extend past the returned
                // box.
                var pt = curve.GetEndPoint(0);
                if (pt.X < minX) minX = pt.X;
                if (pt.X > maxX) maxX = pt.X;
                if (pt.Y < minY) minY = pt.Y;
                if (pt.Y > maxY) maxY = pt.Y;
            }

            // The tuple order is minX, minY, maxX, maxY, matching the deconstruction in
            // IsPointInLoopBBox.
            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Get center point of a loop.
        /// </summary>
        private static XYZ GetLoopCenter(CurveLoop loop)
        {
            // The vertex average is used as the center, not the area centroid; for an L-shaped or
            // other concave loop it can fall outside the loop.
            var points = loop.Select(c => c.GetEndPoint(0)).ToList();
            // A null center makes callers skip the loop.
            if (points.Count == 0) return null;

            double x = points.Average(p => p.X);
            double y = points.Average(p => p.Y);
            // Z is taken from the first vertex; containment tests use only X and Y.
            double z = points[0].Z;

            return new XYZ(x, y, z);
        }

        /// <summary>
        /// Check if a point is inside a loop's bounding box.
        /// </summary>
        private static bool IsPointInLoopBBox(XYZ point, CurveLoop loop)
        {
            // Used as a quick filter before the more costly IsPointInLoop.
            var (minX, minY, maxX, maxY) = GetLoopBoundingBox(loop);
            // Edges count as inside.
            return point.X >= minX && point.X <= maxX &&
                   point.Y >= minY && point.Y <= maxY;
        }

        /// <summary>
        /// Check if a point is inside a loop (ray casting algorithm).
        /// Only works in XY plane.
        /// </summary>
        private static bool IsPointInLoop(XYZ point, CurveLoop loop)
        {
            // Casts a ray from the point toward +X and flips the result at each polygon edge it
            // crosses; an odd count means inside.
            double x = point.X, y = point.Y;
            // The polygon uses curve start points, the same approximation as the area and box
            // helpers.
            var points = loop.Select(c => c.GetEndPoint(0)).ToList();
            int n = points.Count;

            bool inside = false;
            // q starts at the last vertex, so the first edge checked closes the polygon from the
            // last vertex back to the first.
            int p = 0, q = n - 1;

            while (p < n)
            {
                double xi = points[p].X, yi = points[p].Y;
                double xj = points[q].X, yj = points[q].Y;

                // The first test is true only when the edge straddles the point's Y, which also
                // keeps yj − yi from being zero in the division.
                if (((yi > y) != (yj > y)) &&
                    (x < (xj - xi) * (y - yi) / (yj - yi) + xi))
                {
                    // Flips only when the edge's crossing X lies to the right of the point.
                    inside = !inside;
                }

                // Moves q to the current vertex and p to the next, walking edges (n−1,0), (0,1),
                // and so on.
                q = p++;
            }

            return inside;
        }

        /// <summary>
        /// Dismisses warnings and resolves Error-severity failures that offer a
        /// resolution so the transaction can commit.
        /// </summary>
        private class FailureResolver : IFailuresPreprocessor
        {
            /// <summary>
            /// Used only for the ceiling delete, where leftover errors would otherwise block the
            /// commit.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                // Warnings are deleted, and errors with a resolution get Revit's default one;
                // errors without a resolution stay as they are.
                foreach (var f in a.GetFailureMessages())
                {
                    if (f.GetSeverity() == FailureSeverity.Warning)
                    {
                        a.DeleteWarning(f);
                    }
                    else if (f.GetSeverity() == FailureSeverity.Error && f.HasResolutions())
                    {
                        a.ResolveFailure(f);
                    }
                }
                // Continue lets Revit go on with the commit after these changes.
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Dismisses warnings only; errors are left to Revit.
        /// </summary>
        private class WarningDismisser : IFailuresPreprocessor
        {
            /// <summary>
            /// Used for floor creation, openings and join transfer; any error still rolls the
            /// commit back.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (var f in a.GetFailureMessages())
                {
                    if (f.GetSeverity() == FailureSeverity.Warning)
                    {
                        a.DeleteWarning(f);
                    }
                }
                // Unlike FailureResolver, errors are never resolved here.
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// The name Revit shows for this external event handler.
        /// </summary>
        public string GetName() => "Ceiling to Floor Converter";
    }
}
