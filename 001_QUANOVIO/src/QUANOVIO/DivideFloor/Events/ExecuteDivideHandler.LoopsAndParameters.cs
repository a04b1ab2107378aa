/*
 * Finds a floor's outer boundary and its hole loops at a given elevation, and copies parameter
 * values from one floor to another. The boundary comes from the floor's sketch profile when one
 * can be read. Otherwise it comes from the upward-facing planar faces of the floor's solid
 * geometry. In both cases the largest loop by area is the outer loop and the rest are holes, and
 * the floor's dependent Opening elements supply the holes when neither source yields any.
 * Parameter copying looks up each source parameter on the target by definition, built-in id,
 * shared GUID and then name, writes it, and reads it back to count failed writes. Separate helpers
 * group a set of loops into outer-plus-nested groups, using centroid containment tested by ray
 * casting.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.DivideFloor.Events
{
    /// <summary>
    /// µē¦ĶĪīÕłåÕē▓µōŹõĮ£ńÜäÕż¢ķā©õ║ŗõ╗ČÕżäńÉåÕÖ©
    /// </summary>
    public partial class ExecuteDivideHandler : IExternalEventHandler
    {
        /// <summary>
        /// Returns the outer loop and its holes, both passed through OffsetLoopsToHeight at
        /// baseElevation, or (null, empty list) when no source gives a usable outer loop. Sources
        /// are tried in order: sketch profile, then floor geometry. For example, profile loops with
        /// areas 100, 6 and 4 give the 100 loop as outer and the 6 and 4 loops as holes.
        /// </summary>
        private (CurveLoop? outerLoop, List<CurveLoop> holes) ResolveOuterAndHoles(Autodesk.Revit.DB.Floor floor, double baseElevation)
        {
            // A null or empty result sends control straight to the geometry fallback below.
            List<CurveLoop>? profileLoops = GetSketchProfileLoops(floor);
            if (profileLoops != null && profileLoops.Count > 0)
            {
                // PairWithAreaA's second item is the sort key, so index 0 holds the largest loop.
                List<(CurveLoop loop, double area)> candidates = profileLoops
                    .Select(loop => PairWithAreaA(loop))
                    .OrderByDescending(t => t.Item2)
                    .ToList();

                // If OffsetLoopsToHeight yields nothing for the largest loop, the sketch result is
                // abandoned and the geometry path is tried, even when hole loops exist.
                CurveLoop? resultLoop = OffsetLoopsToHeight(new List<CurveLoop> { candidates[0].loop }, baseElevation).FirstOrDefault();
                List<CurveLoop> holesFromProfile = OffsetLoopsToHeight(candidates.Skip(1).Select(t => t.loop).ToList(), baseElevation);

                if (resultLoop != null)
                {
                    // Opening elements are consulted only when the profile itself has no inner
                    // loops, so sketch holes and Opening holes are never mixed.
                    if (holesFromProfile.Count == 0)
                    {
                        List<CurveLoop> docHoles = GetOpeningLoops(floor, baseElevation);
                        if (docHoles.Count > 0)
                        {
                            WriteLog($"{Resources.Strings.beX()}{docHoles.Count}{Resources.Strings.bex()}");
                            return (resultLoop, docHoles);
                        }
                    }

                    WriteLog($"{Resources.Strings.beY()}{holesFromProfile.Count}{Resources.Strings.bex()}");
                    return (resultLoop, holesFromProfile);
                }
            }

            // Fine detail level is requested for the geometry, and no references are computed
            // because only face loops are read.
            Options options = new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Fine
            };

            // Loops from all qualifying faces of all solids are pooled here with their cached
            // areas.
            List<(CurveLoop loop, double area)> bottomFaceLoops = new List<(CurveLoop, double)>();

            GeometryElement geomElem = floor.get_Geometry(options);

            foreach (var solid in CollectSolids(geomElem))
            {
                foreach (Face face in solid.Faces)
                {
                    PlanarFace? pf = face as PlanarFace;
                    if (pf == null) continue;
                    // Keeps only planar faces whose normal Z is within 0.01 of 1, that is, faces
                    // pointing up.
                    if (Math.Abs(pf.FaceNormal.Z - 1) > 0.01) continue;

                    IList<CurveLoop>? edgeLoops = pf.GetEdgesAsCurveLoops();
                    // A null edge-loop list from the face is skipped instead of failing.
                    List<CurveLoop>? loops = edgeLoops?.ToList();
                    if (loops != null)
                    {
                        foreach (var loop in loops)
                        {
                            bottomFaceLoops.Add((loop, GetCachedArea(loop)));
                        }
                    }
                }
            }

            if (bottomFaceLoops.Count > 0)
            {
                // Across the whole pool, the single largest loop is taken as outer. Every other
                // loop from every qualifying face, including the outer loops of smaller faces,
                // becomes a hole.
                List<(CurveLoop loop, double area)> candidates = bottomFaceLoops
                    .OrderByDescending(t => t.area)
                    .ToList();

                CurveLoop? validBestLoop = OffsetLoopsToHeight(new List<CurveLoop> { candidates[0].loop }, baseElevation).FirstOrDefault();
                List<CurveLoop> holesFromGeometry = OffsetLoopsToHeight(
                    candidates.Skip(1).Select(t => t.loop).ToList(), baseElevation);

                if (validBestLoop != null)
                {
                    // Same rule as on the sketch path: Opening elements replace holes only when
                    // geometry produced none.
                    if (holesFromGeometry.Count == 0)
                    {
                        List<CurveLoop> docHoles = GetOpeningLoops(floor, baseElevation);
                        if (docHoles.Count > 0)
                        {
                            WriteLog($"{Resources.Strings.bey()}{docHoles.Count}{Resources.Strings.bex()}");
                            return (validBestLoop, docHoles);
                        }
                    }

                    WriteLog($"{Resources.Strings.beZ()}{holesFromGeometry.Count}{Resources.Strings.bex()}");
                    return (validBestLoop, holesFromGeometry);
                }
            }

            // Reached when both sources fail to give an outer loop, or when the geometry has no
            // qualifying faces.
            WriteLog(Resources.Strings.bez());
            return (null, new List<CurveLoop>());
        }

        /// <summary>
        /// Computes the floor's base elevation as level elevation plus the height-above-level
        /// parameter and returns only its Opening loops at that height. A missing level or
        /// parameter counts as 0.
        /// </summary>
        private List<CurveLoop> GetFloorLoops(Autodesk.Revit.DB.Floor floor)
        {
            double baseElevation = 0;
            try
            {
                Autodesk.Revit.DB.Level? level = floor.Document.GetElement(floor.LevelId) as Autodesk.Revit.DB.Level;
                double heightOffset = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0;
                // baseElevation is assigned only here, so an exception anywhere earlier in the try
                // leaves it at 0.
                baseElevation = (level?.Elevation ?? 0) + heightOffset;
            }
            catch
            {
            }

            return GetOpeningLoops(floor, baseElevation);
        }

        /// <summary>
        /// Builds one closed CurveLoop per Opening element that depends on the floor, flattened to
        /// baseElevation. Openings that cannot form a valid loop are skipped, and any failure
        /// yields whatever loops were collected so far.
        /// </summary>
        private List<CurveLoop> GetOpeningLoops(Autodesk.Revit.DB.Floor floor, double baseElevation)
        {
            List<CurveLoop> openingLoops = new List<CurveLoop>();
            try
            {
                // The null-forgiving cast is followed by a null filter, so ids that do not resolve
                // to an Opening are dropped.
                List<Autodesk.Revit.DB.Opening> openings = floor
                    .GetDependentElements(new ElementClassFilter(typeof(Autodesk.Revit.DB.Opening)))
                    .Select(id => (floor.Document.GetElement(id) as Autodesk.Revit.DB.Opening)!)
                    .Where(o => o != null)
                    .ToList();

                WriteLog($"{Resources.Strings.bFA()}{openings.Count}{Resources.Strings.bFa()}{floor.Id}{Resources.Strings.bA()}");

                foreach (Autodesk.Revit.DB.Opening opening in openings)
                {
                    try
                    {
                        CurveArray boundary = opening.BoundaryCurves;
                        // An opening with no boundary curves contributes nothing.
                        if (boundary == null || boundary.IsEmpty)
                        {
                            continue;
                        }

                        CurveLoop loop = new CurveLoop();
                        bool valid = true;

                        // Each curve is replaced by a straight line between its two endpoints with
                        // Z set to baseElevation. An arc therefore becomes its chord, and the loop
                        // lies flat at that height.
                        foreach (Curve curve in boundary)
                        {
                            XYZ start = new XYZ(curve.GetEndPoint(0).X, curve.GetEndPoint(0).Y, baseElevation);
                            XYZ end = new XYZ(curve.GetEndPoint(1).X, curve.GetEndPoint(1).Y, baseElevation);
                            // A segment shorter than 0.003 in model units rejects the whole
                            // opening, not just that segment.
                            if (start.DistanceTo(end) < 0.003)
                            {
                                valid = false;
                                break;
                            }

                            try
                            {
                                // Append throws when the new line does not continue from the
                                // previous one; that also rejects the opening.
                                loop.Append(Line.CreateBound(start, end));
                            }
                            catch
                            {
                                valid = false;
                                break;
                            }
                        }

                        // The opening is kept only if every segment appended, the loop closes, and
                        // its cached area exceeds 0.01.
                        if (valid && !loop.IsOpen() && GetCachedArea(loop) > 0.01)
                        {
                            openingLoops.Add(loop);
                            WriteLog($"{Resources.Strings.bFB()}{opening.Id}{Resources.Strings.bFb()}");
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"{Resources.Strings.bFB()}{opening.Id}{Resources.Strings.bFC()}{ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(Resources.Strings.bFc() + ex.Message);
            }

            return openingLoops;
        }

        /// <summary>
        /// Finds the floor's Sketch by up to three lookups and turns each closed profile curve
        /// array into a CurveLoop. Returns null when no sketch, no profile or no closed loop is
        /// found, which makes ResolveOuterAndHoles fall back to geometry.
        /// </summary>
        private List<CurveLoop>? GetSketchProfileLoops(Autodesk.Revit.DB.Floor floor)
        {
            try
            {
                Autodesk.Revit.DB.Sketch? sketch = null;

                try
                {
                    // Reading SketchId through reflection lets this step continue where the
                    // property is absent: GetProperty then returns null and the step is skipped.
                    System.Reflection.PropertyInfo? sketchIdProp = typeof(Autodesk.Revit.DB.Floor).GetProperty(
                        "SketchId",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (sketchIdProp != null)
                    {
                        Autodesk.Revit.DB.ElementId? sketchId = sketchIdProp.GetValue(floor) as Autodesk.Revit.DB.ElementId;
                        // An invalid id is treated the same as having no sketch.
                        if (sketchId != null && sketchId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                        {
                            sketch = floor.Document.GetElement(sketchId) as Autodesk.Revit.DB.Sketch;
                        }
                    }
                }
                catch
                {
                }

                // Second lookup: the first Sketch among the floor's dependent elements.
                if (sketch == null)
                {
                    try
                    {
                        IList<ElementId>? dependentIds = floor.GetDependentElements(
                            new ElementClassFilter(typeof(Autodesk.Revit.DB.Sketch)));
                        
                        if (dependentIds != null && dependentIds.Count > 0)
                        {
                            sketch = floor.Document.GetElement(dependentIds.First()) as Autodesk.Revit.DB.Sketch;
                        }
                    }
                    catch
                    {
                    }
                }

                // Third lookup: a public parameterless GetSketch method, again found by
                // reflection.
                if (sketch == null)
                {
                    try
                    {
                        System.Reflection.MethodInfo? getSketchMethod = typeof(Autodesk.Revit.DB.Floor).GetMethod(
                            "GetSketch",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                            null,
                            System.Type.EmptyTypes,
                            null);
                        
                        if (getSketchMethod != null)
                        {
                            object? result = getSketchMethod.Invoke(floor, null);
                            sketch = result as Autodesk.Revit.DB.Sketch;
                        }
                    }
                    catch
                    {
                    }
                }

                if (sketch == null)
                {
                    return null;
                }

                Autodesk.Revit.DB.CurveArrArray? profile = sketch.Profile;
                if (profile == null)
                {
                    return null;
                }

                List<CurveLoop> loops = new List<CurveLoop>();
                
                // Each curve array in the profile becomes one candidate loop; null entries are
                // skipped.
                foreach (Autodesk.Revit.DB.CurveArray? curveArray in profile)
                {
                    if (curveArray == null) continue;
                    
                    CurveLoop loop = new CurveLoop();
                    bool valid = true;
                    
                    foreach (Autodesk.Revit.DB.Curve curve in curveArray)
                    {
                        try
                        {
                            // Curves are appended unchanged, so the loop keeps the sketch's own Z
                            // and curve types; height adjustment is left to the caller.
                            loop.Append(curve);
                        }
                        catch
                        {
                            // A non-contiguous curve drops only this loop, and the other arrays
                            // are still used.
                            valid = false;
                            break;
                        }
                    }
                    
                    if (valid && !loop.IsOpen())
                    {
                        loops.Add(loop);
                    }
                }

                // An empty result is returned as null, so callers only need a null check and a
                // count check.
                return loops.Count > 0 ? loops : null;
            }
            catch (Exception ex)
            {
                WriteLog(Resources.Strings.bFE() + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies writable, stored parameter values from source to target, skipping built-ins in
        /// excludedParameters. A source parameter with no match on the target increments
        /// PendingCount. A write that does not read back equal, or any exception, increments
        /// SkippedCount. A read-only target parameter is skipped without counting.
        /// </summary>
        private void CopyParameters(Autodesk.Revit.DB.Floor source, Autodesk.Revit.DB.Floor target)
        {
            foreach (Parameter parameter in source.Parameters)
            {
                try
                {
                    if (parameter.IsReadOnly)
                    {
                        continue;
                    }

                    // Parameters with no storage hold no value to copy.
                    if (parameter.StorageType == StorageType.None)
                    {
                        continue;
                    }

                    InternalDefinition? definition = parameter.Definition as InternalDefinition;
                    if (definition != null && excludedParameters.Contains(definition.BuiltInParameter))
                    {
                        continue;
                    }

                    Parameter? targetParameter = FindMatchingParameter(target, parameter);
                    if (targetParameter == null)
                    {
                        PendingCount++;
                        LogParameterIssue(source, parameter, Resources.Strings.bFe());
                        continue;
                    }

                    if (targetParameter.IsReadOnly)
                    {
                        continue;
                    }

                    switch (parameter.StorageType)
                    {
                        case StorageType.Double:
                            targetParameter.Set(parameter.AsDouble());
                            break;
                        case StorageType.Integer:
                            targetParameter.Set(parameter.AsInteger());
                            break;
                        case StorageType.String:
                            string? text = parameter.AsString();
                            // A null string is written as empty.
                            targetParameter.Set(text ?? string.Empty);
                            break;
                        case StorageType.ElementId:
                            // For ElementId storage the id is written only when not null.
                            ElementId elementId = parameter.AsElementId();
                            if (elementId != null)
                            {
                                targetParameter.Set(elementId);
                            }
                            break;
                    }

                    // The target is read back after writing, so values the target refuses or
                    // changes are counted even when Set does not throw.
                    if (!ParametersEqual(parameter, targetParameter))
                    {
                        SkippedCount++;
                        LogParameterIssue(source, parameter, Resources.Strings.bFF());
                    }
                }
                catch (Exception ex)
                {
                    SkippedCount++;
                    LogParameterIssue(source, parameter, Resources.Strings.bFf() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Looks up the matching parameter on the floor, trying the same Definition, then the
        /// BuiltInParameter id (skipping INVALID), then the shared-parameter GUID, and finally the
        /// definition name. Each step has its own try, so a throw only moves on to the next step,
        /// and the first non-null match wins.
        /// </summary>
        private Parameter? FindMatchingParameter(Autodesk.Revit.DB.Floor floor, Parameter sourceParameter)
        {
            try
            {
                Parameter? byDefinition = floor.get_Parameter(sourceParameter.Definition);
                if (byDefinition != null)
                {
                    return byDefinition;
                }
            }
            catch
            {
            }

            try
            {
                InternalDefinition? definition = sourceParameter.Definition as InternalDefinition;
                if (definition != null && definition.BuiltInParameter != BuiltInParameter.INVALID)
                {
                    Parameter? byBuiltIn = floor.get_Parameter(definition.BuiltInParameter);
                    if (byBuiltIn != null)
                    {
                        return byBuiltIn;
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (sourceParameter.IsShared)
                {
                    Parameter? byGuid = floor.get_Parameter(sourceParameter.GUID);
                    if (byGuid != null)
                    {
                        return byGuid;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The name lookup is last because names can be ambiguous; any exception here
                // yields null.
                return floor.LookupParameter(sourceParameter.Definition?.Name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compares two parameters' stored values. Different storage types, or any exception, give
        /// false.
        /// </summary>
        private static bool ParametersEqual(Parameter source, Parameter target)
        {
            try
            {
                if (source.StorageType != target.StorageType)
                {
                    return false;
                }

                switch (source.StorageType)
                {
                    case StorageType.Double:
                        // Doubles count as equal within 1e-09, so tiny conversion differences
                        // after Set are not treated as failures.
                        return Math.Abs(source.AsDouble() - target.AsDouble()) < 1e-09;
                    case StorageType.Integer:
                        return source.AsInteger() == target.AsInteger();
                    case StorageType.String:
                        // Null strings on both sides are replaced by the same resource string, so
                        // null compared with null is equal.
                        return (source.AsString() ?? Resources.Strings.p()) == (target.AsString() ?? Resources.Strings.p());
                    case StorageType.ElementId:
                        ElementId sourceId = source.AsElementId();
                        ElementId targetId = target.AsElementId();
                        return sourceId == targetId;
                    // Remaining storage types have no comparable value and are treated as equal.
                    default:
                        return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a diagnostic line naming the parameter, the floor id and the reason, only when
        /// DiagLog is enabled. This avoids the name lookup when logging is off.
        /// </summary>
        private void LogParameterIssue(Autodesk.Revit.DB.Floor floor, Parameter parameter, string reason)
        {
            if (!QUANOVIO.Shared.DiagLog.Enabled)
            {
                return;
            }

            string parameterName = Resources.Strings.cm();
            try
            {
                // If reading the definition name throws, the fallback text set above is kept.
                parameterName = parameter.Definition?.Name ?? Resources.Strings.cm();
            }
            catch
            {
            }

            WriteLog($"{Resources.Strings.bFG()}{parameterName}{Resources.Strings.BTE()}{floor.Id}{Resources.Strings.Hg()}{reason}");
        }

        /// <summary>
        /// Copies one integer built-in parameter and two ElementId built-in parameters, each
        /// identified only by its numeric id, from source to target. Each copy has its own try, so
        /// a failure is logged and does not stop the others.
        /// </summary>
        private void CopyFloorSpecialParameters(Autodesk.Revit.DB.Floor source, Autodesk.Revit.DB.Floor target)
        {
            try
            {
                Parameter? sourceParameter = source.get_Parameter((BuiltInParameter)(-1001954));
                Parameter? targetParameter = target.get_Parameter((BuiltInParameter)(-1001954));
                // The value is written only when both parameters exist, the target is writable and
                // the source stores an integer.
                if (sourceParameter != null && targetParameter != null && !targetParameter.IsReadOnly && sourceParameter.StorageType == StorageType.Integer)
                {
                    targetParameter.Set(sourceParameter.AsInteger());
                }
            }
            catch (Exception ex)
            {
                WriteLog(Resources.Strings.bFg() + ex.Message);
            }

            foreach (BuiltInParameter builtInParameter in new[] { (BuiltInParameter)(-1012100), (BuiltInParameter)(-1012101) })
            {
                try
                {
                    Parameter? sourceParameter = source.get_Parameter(builtInParameter);
                    Parameter? targetParameter = target.get_Parameter(builtInParameter);
                    // For these two ids only ElementId storage is copied, and a null id is not
                    // written.
                    if (sourceParameter != null && targetParameter != null && !targetParameter.IsReadOnly && sourceParameter.StorageType == StorageType.ElementId)
                    {
                        ElementId elementId = sourceParameter.AsElementId();
                        if (elementId != null)
                        {
                            targetParameter.Set(elementId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog($"{Resources.Strings.bFH()}{builtInParameter}{Resources.Strings.bFh()}{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Splits loops into groups whose first element is an outer loop, followed by the loops
        /// whose centroid lies inside it. For example, loops with areas 100, 20 and 5, where only
        /// the 20 loop's centroid is inside the 100 loop, give groups [100, 20] and [5].
        /// </summary>
        private List<List<CurveLoop>> GroupNestedLoops(List<CurveLoop> loops)
        {
            // A single loop becomes one group without computing areas or centroids.
            if (loops.Count == 1)
            {
                return new List<List<CurveLoop>> { loops };
            }

            // Sorting by area from largest to smallest lets only a larger loop claim a smaller
            // one. Index order then matches the 1-based positions written to the log.
            List<(CurveLoop loop, double area)> sorted = loops
                .Select(loop => PairWithAreaB(loop))
                .OrderByDescending(t => t.Item2)
                .ToList();

            List<List<CurveLoop>> groups = new List<List<CurveLoop>>();
            bool[] assigned = new bool[sorted.Count];

            // Loops are claimed greedily, so a loop nested inside a mid-sized loop that is itself
            // inside a larger loop joins the larger loop's group. The mid-sized loop never becomes
            // a group head.
            for (int outer = 0; outer < sorted.Count; outer++)
            {
                if (assigned[outer]) continue;

                List<CurveLoop> group = new List<CurveLoop> { sorted[outer].loop };
                assigned[outer] = true;

                for (int inner = outer + 1; inner < sorted.Count; inner++)
                {
                    if (assigned[inner]) continue;

                    XYZ? centroid = GetCentroid(sorted[inner].loop);
                    // A loop whose centroid cannot be computed is never treated as inside, so it
                    // becomes its own group when its turn comes.
                    bool isInside = centroid != null && IsPointInLoop(centroid, sorted[outer].loop);
                    if (isInside)
                    {
                        group.Add(sorted[inner].loop);
                        assigned[inner] = true;
                    }

                    if (QUANOVIO.Shared.DiagLog.Enabled)
                    {
                        string message;
                        if (!isInside)
                        {
                            message = $"{Resources.Strings.bFI()}{inner + 1}{Resources.Strings.bFi()}{sorted[inner].area.ToString(Resources.Strings.aee())}{Resources.Strings.bFJ()}";
                        }
                        else
                        {
                            message = $"{Resources.Strings.bFI()}{inner + 1}{Resources.Strings.bFi()}{sorted[inner].area.ToString(Resources.Strings.aee())}{Resources.Strings.bFj()}{outer + 1}{Resources.Strings.bFK()}";
                        }
                        WriteLog(message);
                    }
                }

                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// Tests containment in plan by casting a ray from the point toward +X and counting the
        /// edges it crosses; Z is ignored. Each curve is treated as the straight segment between
        /// its endpoints. A null input or any exception returns false.
        /// </summary>
        private bool IsPointInLoop(XYZ? point, CurveLoop? loop)
        {
            if (loop == null || point == null)
            {
                return false;
            }

            try
            {
                int crossings = 0;
                foreach (Curve curve in loop)
                {
                    XYZ start = curve.GetEndPoint(0);
                    XYZ end = curve.GetEndPoint(1);
                    // The half-open test counts a vertex shared by two edges only once. Because an
                    // edge only passes when its endpoints differ in Y, horizontal edges never
                    // reach the division below.
                    if ((start.Y <= point.Y && end.Y > point.Y) || (end.Y <= point.Y && start.Y > point.Y))
                    {
                        // For example, for point (0,0) in the square from (-1,-1) to (1,1), only
                        // the vertical edges x=-1 and x=1 pass the Y test. Their crossings are at
                        // X=-1 and X=1, and only X=1 lies right of the point.
                        double t = (point.Y - start.Y) / (end.Y - start.Y);
                        double crossX = start.X + t * (end.X - start.X);
                        if (point.X < crossX)
                        {
                            crossings++;
                        }
                    }
                }

                // An odd count means inside: in the square example one crossing gives true.
                return crossings % 2 == 1;
            }
            catch
            {
                return false;
            }
        }
    }
}
