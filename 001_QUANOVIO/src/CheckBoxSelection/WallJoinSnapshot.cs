/*
 * Records a Revit wall's geometry, type, level, height values, end-join permissions,
 * geometry-joined neighbours with which side cut, and writable parameter values, so they can be
 * reapplied to replacement walls. The constructor reads everything once, and no field is refreshed
 * afterwards, so the snapshot has to be taken before the original wall is changed.
 * RestoreParameters writes the saved values onto another wall by matching definitions.
 * ApplyJoinRules re-imposes the end-join permissions on a list of walls and rejoins the recorded
 * neighbours to them, using the saved cutting states to fix join order.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CheckBoxSelection
{
    /// 벽 스냅샷 — 원본 벽의 모든 정보를 저장
    internal class WallJoinSnapshot
    {
        /// <summary>
        /// Built-in parameters that CaptureParameters skips, so RestoreParameters leaves height,
        /// base and top offset, base constraint and height type as the target wall already has
        /// them; the two cast values are skipped the same way.
        /// </summary>
        private static readonly HashSet<BuiltInParameter> excludedParameters = new HashSet<BuiltInParameter>
        {
            BuiltInParameter.WALL_USER_HEIGHT_PARAM,
            BuiltInParameter.WALL_BASE_OFFSET,
            BuiltInParameter.WALL_TOP_OFFSET,
            BuiltInParameter.WALL_BASE_CONSTRAINT,
            BuiltInParameter.WALL_HEIGHT_TYPE,
            (BuiltInParameter)(-1001117),
            (BuiltInParameter)(-1001118)
        };

        private readonly Curve locationCurve;
        private readonly ElementId wallTypeId;
        private readonly ElementId levelId;
        private readonly double height;
        private readonly double baseOffset;
        private readonly bool flipped;
        private readonly bool structural;
        private readonly double absoluteBottom;
        private readonly double absoluteTop;
        private readonly IReadOnlyList<ElementId> joinedElementIds;
        private readonly bool end0JoinAllowed;
        private readonly bool end1JoinAllowed;
        /// <summary>
        /// Holds, for each joined element, whether the original wall cut it. An id is absent when
        /// its element was missing or the query threw, and JoinWithElement then leaves Revit's join
        /// order alone.
        /// </summary>
        private readonly Dictionary<ElementId, bool> cuttingStates = new Dictionary<ElementId, bool>();
        /// <summary>
        /// Stores the definition, the storage type and the boxed value; the storage type selects
        /// the matching cast and Set overload in RestoreParameters.
        /// </summary>
        private readonly List<(Definition def, StorageType st, object value)> savedParameters;

        public Curve LocationCurve => locationCurve;

        public ElementId WallTypeId => wallTypeId;

        public ElementId LevelId => levelId;

        public double Height => height;

        public double BaseOffset => baseOffset;

        public bool Flipped => flipped;

        public bool Structural => structural;

        public double AbsoluteBottom => absoluteBottom;

        public double AbsoluteTop => absoluteTop;

        public IReadOnlyList<ElementId> JoinedElementIds => joinedElementIds;

        public bool End0JoinAllowed => end0JoinAllowed;

        public bool End1JoinAllowed => end1JoinAllowed;

        public WallJoinSnapshot(Wall wall, Document doc)
        {
            // The curve is cloned, so later edits to the original wall do not alter the stored
            // curve; it is null when the wall has no curve location.
            locationCurve = wall.Location is LocationCurve wallLocation ? wallLocation.Curve?.Clone() : null;
            wallTypeId = wall.WallType.Id;
            levelId = wall.LevelId;
            height = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
            baseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
            flipped = wall.Flipped;
            // This is true only when the parameter exists and its integer is positive; a missing
            // parameter gives null > 0, which is false.
            structural = wall.get_Parameter((BuiltInParameter)(-1001119))?.AsInteger() > 0;
            // A missing or non-Level level gives elevation 0. Example: elevation 10, base offset 2
            // and height 12 give bottom 12 and top 24.
            double elevation = (doc.GetElement(wall.LevelId) as Level)?.Elevation ?? 0.0;
            absoluteBottom = elevation + BaseOffset;
            absoluteTop = AbsoluteBottom + Height;
            joinedElementIds = JoinGeometryUtils.GetJoinedElements(doc, wall).ToList();
            end0JoinAllowed = WallUtils.IsWallJoinAllowedAtEnd(wall, 0);
            end1JoinAllowed = WallUtils.IsWallJoinAllowedAtEnd(wall, 1);
            foreach (ElementId joinedElementId in JoinedElementIds)
            {
                // The try is per element, so one failing join query drops only that element's
                // cutting state.
                try
                {
                    Element element = doc.GetElement(joinedElementId);
                    if (element == null)
                        continue;
                    cuttingStates[joinedElementId] = JoinGeometryUtils.IsCuttingElementInJoin(doc, wall, element);
                }
                catch
                {
                }
            }
            savedParameters = CaptureParameters(wall);
        }

        /// <summary>
        /// Collects every parameter except read-only ones, those with no storage, and the excluded
        /// built-ins.
        /// </summary>
        private static List<(Definition, StorageType, object)> CaptureParameters(Wall wall)
        {
            List<(Definition, StorageType, object)> captured = new List<(Definition, StorageType, object)>();
            foreach (Parameter parameter in wall.Parameters)
            {
                if (((APIObject)parameter).IsReadOnly || parameter.StorageType == StorageType.None)
                    continue;
                if (parameter.Definition is InternalDefinition internalDefinition && excludedParameters.Contains(internalDefinition.BuiltInParameter))
                    continue;
                object value = null;
                switch (parameter.StorageType)
                {
                    case StorageType.Double:
                        value = parameter.AsDouble();
                        break;
                    case StorageType.Integer:
                        value = parameter.AsInteger();
                        break;
                    case StorageType.String:
                        // A null string becomes empty, so it passes the null filter below and is
                        // later restored as an empty string.
                        value = parameter.AsString() ?? string.Empty;
                        break;
                    case StorageType.ElementId:
                        value = parameter.AsElementId();
                        break;
                }
                if (value != null)
                    captured.Add((parameter.Definition, parameter.StorageType, value));
            }
            return captured;
        }

        /// <summary>
        /// Looks each saved definition up on the target wall and skips it if it is absent or
        /// read-only there. Each Set has its own try, so a rejected value skips only that
        /// parameter. The calls need an open transaction on the wall's document.
        /// </summary>
        public void RestoreParameters(Wall wall)
        {
            foreach (var (definition, storageType, value) in savedParameters)
            {
                Parameter parameter = wall.get_Parameter(definition);
                if (parameter == null || ((APIObject)parameter).IsReadOnly)
                    continue;
                try
                {
                    switch (storageType)
                    {
                        case StorageType.Double:
                            parameter.Set((double)value);
                            break;
                        case StorageType.Integer:
                            parameter.Set((int)value);
                            break;
                        case StorageType.String:
                            parameter.Set((string)value);
                            break;
                        case StorageType.ElementId:
                            parameter.Set((ElementId)value);
                            break;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// With sequential set, walls are treated as consecutive segments of the original: inner
        /// ends get no wall joins, outer ends keep the original's permissions, and recorded
        /// neighbours are rejoined only to the first and last wall. Otherwise every piece gets the
        /// original's end permissions and is joined to each overlapping neighbour.
        /// </summary>
        public void ApplyJoinRules(Document doc, IReadOnlyList<Wall> walls, bool sequential)
        {
            if (walls == null || walls.Count == 0)
                return;
            if (sequential)
            {
                for (int i = 0; i < walls.Count; i++)
                {
                    bool isFirst = i == 0;
                    bool isLast = i == walls.Count - 1;
                    // Example with three walls: wall 0 loses end 1, wall 1 loses both ends and
                    // wall 2 loses end 0. A single wall is both first and last, so only the
                    // original permissions apply to it.
                    if (!isFirst)
                        WallUtils.DisallowWallJoinAtEnd(walls[i], 0);
                    if (!isLast)
                        WallUtils.DisallowWallJoinAtEnd(walls[i], 1);
                    if (isFirst && !End0JoinAllowed)
                        WallUtils.DisallowWallJoinAtEnd(walls[i], 0);
                    if (isLast && !End1JoinAllowed)
                        WallUtils.DisallowWallJoinAtEnd(walls[i], 1);
                }
                foreach (ElementId joinedElementId in JoinedElementIds)
                {
                    Element element = doc.GetElement(joinedElementId);
                    if (element == null)
                        continue;
                    // With one wall the same wall appears twice; the second pass finds it already
                    // joined and already in the recorded order, so nothing changes.
                    Wall[] wallEnds = new Wall[2]
                    {
                        walls.First(),
                        walls.Last()
                    };
                    foreach (Wall wall in wallEnds)
                    {
                        // The overlap test skips neighbours that lie nowhere near this wall,
                        // before any join is attempted.
                        if (!BoundingBoxesOverlap(wall, element))
                            continue;
                        JoinWithElement(doc, wall, element, joinedElementId);
                    }
                }
            }
            else
            {
                DebugLog.AppendLog(Resources.Strings.bQd() + JoinedElementIds.Count + Resources.Strings.bQE() + walls.Count + Resources.Strings.Tb());
                foreach (Wall piece in walls)
                {
                    if (!End0JoinAllowed)
                        WallUtils.DisallowWallJoinAtEnd(piece, 0);
                    if (!End1JoinAllowed)
                        WallUtils.DisallowWallJoinAtEnd(piece, 1);
                }
                foreach (ElementId joinedElementId in JoinedElementIds)
                {
                    Element element = doc.GetElement(joinedElementId);
                    if (element == null)
                    {
                        DebugLog.AppendLog(Resources.Strings.bQe() + joinedElementId + Resources.Strings.bQF());
                        continue;
                    }
                    foreach (Wall piece in walls)
                    {
                        if (!BoundingBoxesOverlap(piece, element))
                            continue;
                        JoinWithElement(doc, piece, element, joinedElementId);
                    }
                }
            }
        }

        /// <summary>
        /// Joins the pair if it is not joined yet. When a cutting state was recorded and the
        /// current one differs, it switches join order so the piece cuts or is cut as the original
        /// was. Exceptions are logged and swallowed, so the callers' loops go on.
        /// </summary>
        private void JoinWithElement(Document doc, Wall wall, Element element, ElementId joinedElementId)
        {
            try
            {
                if (!JoinGeometryUtils.AreElementsJoined(doc, wall, element))
                    JoinGeometryUtils.JoinGeometry(doc, wall, element);
                if (cuttingStates.TryGetValue(joinedElementId, out var wasCutting) && JoinGeometryUtils.IsCuttingElementInJoin(doc, wall, element) != wasCutting)
                    JoinGeometryUtils.SwitchJoinOrder(doc, wall, element);
                // The recorded state is logged as null when none exists for this element.
                DebugLog.AppendLog(Resources.Strings.bQf() + wall.Id + Resources.Strings.bQG() + joinedElementId + Resources.Strings.bQg() + (cuttingStates.TryGetValue(joinedElementId, out var recorded) ? new bool?(recorded) : null) + Resources.Strings.bA());
            }
            catch (Exception ex)
            {
                DebugLog.AppendLog(Resources.Strings.bQH() + wall.Id + Resources.Strings.bQh() + joinedElementId + Resources.Strings.oZ() + ex.Message);
            }
        }

        /// <summary>
        /// Compares model-space bounding boxes; null boxes count as no overlap.
        /// </summary>
        private static bool BoundingBoxesOverlap(Element first, Element second)
        {
            BoundingBoxXYZ firstBox = first.get_BoundingBox(null);
            BoundingBoxXYZ secondBox = second.get_BoundingBox(null);
            if (firstBox == null || secondBox == null)
                return false;
            // Boxes touching or within 0.001 on each of the three axes count as overlapping.
            // Example: a first box with max X 5.0 and a second with min X 5.0005 pass, since 5.0
            // >= 4.9995.
            if (firstBox.Max.X >= secondBox.Min.X - 0.001 && firstBox.Min.X <= secondBox.Max.X + 0.001 && firstBox.Max.Y >= secondBox.Min.Y - 0.001 && firstBox.Min.Y <= secondBox.Max.Y + 0.001 && firstBox.Max.Z >= secondBox.Min.Z - 0.001)
                return firstBox.Min.Z <= secondBox.Max.Z + 0.001;
            return false;
        }
    }
}
