/*
 * Matches block inserts from a linked DWG or DXF drawing against Revit family instances and keeps
 * the two in step in both directions. ReadCadBlocks turns each insert into a RowSnapshot keyed by
 * its handle. BuildRevisionRows and BuildColumnRows compare those snapshots with instances whose
 * TagRecord names the link path and produce review rows, which ApplyRevisions (drawing to model)
 * or PersistRevisions (model to drawing) carry out in one transaction; ApplyBlockChanges does the
 * drawing-to-model update without review. Each tag stores the block's drawing position and the
 * instance's model position at the last sync, and later moves are worked out as deltas from that
 * pair. Instances also tagged by other links get those links' stored block positions recomputed,
 * and the changes are sent through RevitServer.Selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using DwgReader = ACadSharp.IO.DwgReader;
using App.Geometry;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using QUANOVIO.BlockLink;
using QUANOVIO.Column;
using QUANOVIO.Shared;

namespace CheckBoxSelection
{
    internal static class CadLinkMatcher
    {
        /// <summary>
        /// This one scale is shared by every conversion in the class. The build, apply and persist
        /// methods reload it from their link before converting. CollectDrift switches it to
        /// another link's scale while it works and restores it before returning.
        /// </summary>
        private static double mmPerUnit = 1d;

        /// <summary>
        /// Extra reach, in millimetres, around a block's rotated bounds within which an instance
        /// centre still counts as lying on the block; TryGetBlockDistance converts it to drawing
        /// units at the current scale.
        /// </summary>
        private const double BoundsMarginMm = 150d;

        /// <summary>
        /// Per document and link path, the tag handles MapInstancesByName has seen in this session.
        /// Entries are only ever added, never removed, so a handle stays here after its instance is
        /// deleted and keeps counting towards the link's ignored names. Every access takes a lock
        /// on the dictionary.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> ownedNamesCache = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Factor from Revit feet to drawing units: 304.8 mm per foot divided by millimetres per
        /// drawing unit. With a drawing in metres (mmPerUnit 1000) one foot becomes 0.3048 units;
        /// dividing by MM goes back from drawing units to feet.
        /// </summary>
        private static double MM => 304.8 / mmPerUnit;

        /// <summary>
        /// Converts a millimetre tolerance to drawing units at the current scale, so 150 mm with
        /// mmPerUnit 1000 gives 0.15.
        /// </summary>
        internal static double MmToCadUnits(double mm)
        {
            return mm / mmPerUnit;
        }

        /// <summary>
        /// Sets the shared scale from the link type; every later MM or MmToCadUnits result depends
        /// on it until it is loaded again.
        /// </summary>
        internal static void LoadCadUnits(Document doc, ElementId linkTypeId)
        {
            mmPerUnit = CadUnits.MmPerUnit(doc, linkTypeId);
        }

        /// <summary>
        /// Returns one RowSnapshot per insert in the document's entity list whose block name can be
        /// read. Inserts without a name are dropped. Inserts whose block has no measurable geometry
        /// are kept, but they carry only origin, rotation and mirror data and take the origin-only
        /// matching rules.
        /// </summary>
        internal static List<RowSnapshot> ReadCadBlocks(string path)
        {
            List<RowSnapshot> blocks = new List<RowSnapshot>();
            // The file is opened for reading while other processes may still write to it.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The DWG reader is used when the path ends with the resource suffix; any other
                // path goes to the DXF reader.
                CadDocument cad = (path.EndsWith(Resources.Strings.amJ(), StringComparison.OrdinalIgnoreCase) ? DwgReader.Read(stream) : DxfReader.Read(stream));
                // Extents are cached per block name, null results included, so each block
                // definition is measured once however many inserts use it.
                Dictionary<string, double[]> extentsByBlock = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
                foreach (Entity entity in cad.Entities)
                {
                    Insert insert = entity as Insert;
                    if (insert != null)
                    {
                        string blockName = null;
                        // Reading the block can throw for a broken reference; such an insert ends
                        // up with no name and is skipped.
                        try
                        {
                            blockName = insert.Block?.Name;
                        }
                        catch
                        {
                        }
                        if (!string.IsNullOrEmpty(blockName))
                        {
                            double xScale = 1d;
                            double yScale = 1d;
                            // Scales default to 1 when they cannot be read.
                            try
                            {
                                xScale = insert.XScale;
                                yScale = insert.YScale;
                            }
                            catch
                            {
                            }
                            RowSnapshot entry = new RowSnapshot();
                            // Matching later compares this text with TagRecord.Id, so the same
                            // insert is recognised only while its handle is unchanged.
                            entry.Label = insert.Handle.ToString(Resources.Strings.Bbn());
                            entry.Code = blockName;
                            entry.OriginX = insert.InsertPoint.X;
                            // OriginY holds the insert Y, and Width holds the rotation normalised to
                            // [0, 2π).
                            entry.OriginY = insert.InsertPoint.Y;
                            entry.Width = NormalizeAngle(insert.Rotation);
                            // Mirrored when exactly one scale is negative: XScale -1 with YScale 1
                            // gives a product of -1, while both -1 give +1 and count as
                            // unmirrored.
                            entry.IsFixed = xScale * yScale < 0d;
                            double[] extents;
                            // TryGetValue also succeeds for a cached null, so a block that could
                            // not be measured is not measured again.
                            if (!extentsByBlock.TryGetValue(blockName, out extents))
                            {
                                extentsByBlock[blockName] = extents = GetBlockExtents(insert);
                            }
                            if (extents != null)
                            {
                                // A zero scale would collapse the box to a line, so it is treated
                                // as 1 here; the mirror flag above still uses the raw values.
                                double scaleX = ((xScale == 0d) ? 1d : xScale);
                                double scaleY = ((yScale == 0d) ? 1d : yScale);
                                double cos = Math.Cos(entry.Width);
                                double sin = Math.Sin(entry.Width);
                                // Maps a point given relative to the block base point into drawing
                                // coordinates: scale, rotate by the insert rotation, then add the
                                // insertion point. With origin (100,200), rotation 90° and scale
                                // 1, the local point (10,0) lands at (100,210).
                                Func<double, double, double[]> toCorner = (px, py) => new double[2]
                                {
                                    entry.OriginX + px * scaleX * cos - py * scaleY * sin,
                                    entry.OriginY + px * scaleX * sin + py * scaleY * cos
                                };
                                // All four corners are needed because after rotation any of them
                                // can be the extreme on either axis.
                                double[][] corners = new double[4][]
                                {
                                    toCorner(extents[0], extents[1]),
                                    toCorner(extents[2], extents[1]),
                                    toCorner(extents[2], extents[3]),
                                    toCorner(extents[0], extents[3])
                                };
                                // Angle, Offset, Scale and Weight receive min X, max X, min Y and
                                // max Y of the four rotated corners, an axis-aligned box that
                                // encloses the rotated block.
                                entry.Angle = corners.Min((double[] corner) => corner[0]);
                                entry.Offset = corners.Max((double[] corner) => corner[0]);
                                entry.Scale = corners.Min((double[] corner) => corner[1]);
                                entry.Weight = corners.Max((double[] corner) => corner[1]);
                                // Height and Depth receive the transformed centre of the local
                                // box, which bounds-based matching and calibration aim at instead
                                // of the insertion point.
                                double[] center = toCorner((extents[0] + extents[2]) / 2d, (extents[1] + extents[3]) / 2d);
                                entry.Height = center[0];
                                entry.Depth = center[1];
                                // Both flags are set only when extents were found;
                                // TryGetBlockDistance, FindNearestUnlinked and CalibrateFromBounds
                                // fall back to the insertion point when they are false.
                                entry.IsHiddenRow = (entry.IsEnabled = true);
                            }
                            blocks.Add(entry);
                        }
                    }
                }
                return blocks;
            }
        }

        /// <summary>
        /// Returns min X, min Y, max X, max Y of the block definition's geometry relative to its
        /// base point, or null when nothing measurable is found or reading the block fails.
        /// </summary>
        private static double[] GetBlockExtents(Insert insert)
        {
            try
            {
                // Starting at the opposite extremes lets the first measured entity set the box.
                double minX = double.MaxValue;
                double minY = double.MaxValue;
                double maxX = double.MinValue;
                double maxY = double.MinValue;
                bool found = false;
                foreach (Entity entity in insert.Block.Entities)
                {
                    try
                    {
                        // Attribute definitions are left out so their template text does not widen
                        // the box.
                        if (entity is AttributeDefinition)
                        {
                            continue;
                        }
                        CSMath.BoundingBox box = entity.GetBoundingBox();
                        // Unbounded or empty boxes are skipped; a box that is a single point still
                        // counts.
                        if (box.Extent != CSMath.BoundingBoxExtent.Finite && box.Extent != CSMath.BoundingBoxExtent.Point)
                        {
                            continue;
                        }
                        minX = Math.Min(minX, box.Min.X);
                        minY = Math.Min(minY, box.Min.Y);
                        maxX = Math.Max(maxX, box.Max.X);
                        maxY = Math.Max(maxY, box.Max.Y);
                        found = true;
                    }
                    catch
                    {
                    }
                }
                // Without this check the inverted start values would come back as a huge negative
                // box.
                if (!found)
                {
                    return null;
                }
                // Subtracting the base point makes the extents relative to the insertion point,
                // the same local frame that ReadCadBlocks scales and rotates.
                CSMath.XYZ basePoint = insert.Block.BlockEntity.BasePoint;
                return new double[4]
                {
                    minX - basePoint.X,
                    minY - basePoint.Y,
                    maxX - basePoint.X,
                    maxY - basePoint.Y
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gives an instance's position in drawing units in the link's own frame: the centre of its
        /// model bounding box, or its location point when it has no box, mapped through the inverse
        /// link transform and multiplied by MM. Returns false with (0,0) when neither exists or
        /// anything throws.
        /// </summary>
        internal static bool TryGetInstanceCenter(FamilyInstance instance, Transform inverse, out double x, out double y)
        {
            x = (y = 0d);
            try
            {
                // A null view asks for the model-space bounding box.
                BoundingBoxXYZ box = instance.get_BoundingBox((View)null);
                XYZ center;
                if (box != null)
                {
                    center = (box.Min + box.Max) * 0.5;
                }
                else
                {
                    LocationPoint location = instance.Location as LocationPoint;
                    if (location == null)
                    {
                        return false;
                    }
                    center = location.Point;
                }
                // The inverse transform takes a model point into link-local feet; Z is dropped
                // because only the link plane is compared.
                XYZ local = inverse.OfPoint(center);
                x = local.X * MM;
                y = local.Y * MM;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tests whether a point in drawing units belongs to a block and reports its distance. With
        /// extents, distance is to the box centre and the point must lie inside the box grown by
        /// 150 mm on each side: with mmPerUnit 1 and X bounds 0 to 500, x = 640 passes and x = 660
        /// fails. Without extents, distance is to the insertion point and must be at most 300 mm.
        /// </summary>
        internal static bool TryGetBlockDistance(RowSnapshot block, double x, double y, out double distance)
        {
            if (block.IsEnabled)
            {
                distance = Math.Sqrt((x - block.Height) * (x - block.Height) + (y - block.Depth) * (y - block.Depth));
                double margin = MmToCadUnits(BoundsMarginMm);
                return x >= block.Angle - margin && x <= block.Offset + margin && y >= block.Scale - margin && y <= block.Weight + margin;
            }
            distance = Math.Sqrt((x - block.OriginX) * (x - block.OriginX) + (y - block.OriginY) * (y - block.OriginY));
            return distance <= MmToCadUnits(300d);
        }

        /// <summary>
        /// True only for a placement not yet marked whose three offsets are all zero, meaning one
        /// that has never been measured. CalibrateFromBounds and CalibrateOffsets both set
        /// IsMirrored, so a placement passes this test at most once while that mark is kept.
        /// </summary>
        private static bool NeedsCalibration(PlacedBlock placement)
        {
            if (!placement.IsMirrored && placement.OffsetY == 0d && placement.Rotation == 0d)
            {
                return placement.OffsetX == 0d;
            }
            return false;
        }

        /// <summary>
        /// Used right after placing a new instance with an unmeasured placement. It moves the
        /// instance so its bounding box centre sits over the block's box centre, then records the
        /// offset of its location point from the insertion point in the placement, for later
        /// instances of the same block name to use.
        /// </summary>
        private static void CalibrateFromBounds(Document doc, FamilyInstance instance, RowSnapshot block, PlacedBlock placement, Transform transform)
        {
            // Marked first, so a block without extents still counts as calibrated and is not
            // retried on the next placement.
            placement.IsMirrored = true;
            if (!block.IsHiddenRow)
            {
                return;
            }
            // Regenerating makes the bounding box reflect the instance just created in this
            // transaction.
            doc.Regenerate();
            BoundingBoxXYZ box = instance.get_BoundingBox((View)null);
            if (box == null)
            {
                return;
            }
            XYZ local = transform.Inverse.OfPoint((box.Min + box.Max) * 0.5);
            // The gap between box centres is taken in drawing units, divided by MM back to feet
            // and turned into a model vector; its Z is then dropped so the instance stays on its
            // level.
            XYZ move = transform.OfVector(new XYZ((block.Height - local.X * MM) / MM, (block.Depth - local.Y * MM) / MM, 0d));
            move = new XYZ(move.X, move.Y, 0d);
            // Tiny moves below 1E-06 ft are skipped.
            if (move.GetLength() > 1E-06)
            {
                ElementTransformUtils.MoveElement(doc, instance.Id, move);
            }
            // Only the position offset is derived here; the angle offset stays as it was.
            CalibrateOffsets(instance, block, placement, transform, false);
        }

        /// <summary>
        /// Derives a placement's offsets from an instance that already sits where it should. The
        /// vector from insertion point to location point is rotated by minus the block angle into
        /// the block's own frame and rounded to 0.1 unit: with block angle 90° and a vector (0,50),
        /// OffsetY becomes 50 and Rotation 0. It is the inverse of the offset step in
        /// ComputeBlockPoint. The instance must have a LocationPoint.
        /// </summary>
        private static void CalibrateOffsets(FamilyInstance instance, RowSnapshot block, PlacedBlock placement, Transform transform, bool includeAngle)
        {
            LocationPoint location = instance.Location as LocationPoint;
            XYZ local = transform.Inverse.OfPoint(location.Point);
            double dx = local.X * MM - block.OriginX;
            double dy = local.Y * MM - block.OriginY;
            double cos = Math.Cos(-block.Width);
            double sin = Math.Sin(-block.Width);
            placement.OffsetY = Math.Round(dx * cos - dy * sin, 1);
            placement.Rotation = Math.Round(dx * sin + dy * cos, 1);
            if (includeAngle)
            {
                // Extra rotation in degrees the instance has beyond the block angle plus link
                // rotation, folded into (-180, 180] and rounded to 0.01°; an excess of 350° is
                // stored as -10.
                double degrees = NormalizeAngle(GetInstanceAngle(instance) - block.Width - GetTransformRotation(transform)) * 180d / Math.PI;
                if (degrees > 180d)
                {
                    degrees -= 360d;
                }
                placement.OffsetX = Math.Round(degrees, 2);
            }
            placement.IsMirrored = true;
        }

        /// <summary>
        /// Rebuilds group.Labels as every handle known for this link: stored labels, the group's
        /// own labels, handles tagged on instances now and handles cached this session. Names in
        /// restored are then removed, and anything that is not a hex string is dropped. Calling
        /// MapInstancesByName also refreshes the cache as a side effect.
        /// </summary>
        internal static void RefreshIgnoredNames(Document doc, string path, PlacementGroup group, IEnumerable<string> restored = null)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            PlacementGroup stored = BlockLinkStorage.GetGroup(BlockLinkStorage.LoadMap(doc), path);
            if (stored?.Labels != null)
            {
                names.UnionWith(stored.Labels);
            }
            if (group.Labels != null)
            {
                names.UnionWith(group.Labels);
            }
            names.UnionWith(MapInstancesByName(doc, path).Keys);
            names.UnionWith(GetCachedNames(doc, path));
            if (restored != null)
            {
                // Removal comes after all unions, so a restored handle is taken out even when a
                // source above still lists it.
                names.ExceptWith(restored);
            }
            names.RemoveWhere((string name) => !TagStorage.IsHexString(name));
            group.Labels = names.ToList();
        }

        /// <summary>
        /// Same set without scanning instances: stored labels plus cached handles, hex strings
        /// only. BuildRevisionRows and ApplyBlockChanges do not place a block automatically when
        /// its handle is here, and BuildColumnRows offers such handles as restore rows.
        /// </summary>
        private static HashSet<string> GetIgnoredNames(Document doc, string path)
        {
            HashSet<string> names = new HashSet<string>(BlockLinkStorage.GetGroup(BlockLinkStorage.LoadMap(doc), path)?.Labels ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            names.UnionWith(GetCachedNames(doc, path));
            names.RemoveWhere((string name) => !TagStorage.IsHexString(name));
            return names;
        }

        /// <summary>
        /// Key combines the document's path (its title when unsaved, fallback text when reading
        /// fails) with the normalised link path, so two open documents linking the same file keep
        /// separate cache entries.
        /// </summary>
        private static string GetCacheKey(Document doc, string path)
        {
            string documentKey;
            try
            {
                documentKey = ((!string.IsNullOrEmpty(doc.PathName)) ? doc.PathName : doc.Title);
            }
            catch
            {
                documentKey = Resources.Strings.p();
            }
            return documentKey + Resources.Strings.gS() + BlockLinkStorage.NormalizeKey(path);
        }

        /// <summary>
        /// Returns a fresh copy so callers can add and remove names without touching the cache; an
        /// unknown key gives an empty set.
        /// </summary>
        private static HashSet<string> GetCachedNames(Document doc, string path)
        {
            lock (ownedNamesCache)
            {
                return ownedNamesCache.TryGetValue(GetCacheKey(doc, path), out HashSet<string> cached) ? new HashSet<string>(cached, StringComparer.OrdinalIgnoreCase) : new HashSet<string>();
            }
        }

        /// <summary>
        /// Adds names under the key, creating the set on first use; null and empty names are left
        /// out.
        /// </summary>
        private static void CacheNames(Document doc, string path, IEnumerable<string> names)
        {
            lock (ownedNamesCache)
            {
                string key = GetCacheKey(doc, path);
                if (!ownedNamesCache.TryGetValue(key, out HashSet<string> cached))
                {
                    ownedNamesCache[key] = cached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                cached.UnionWith(names.Where((string name) => !string.IsNullOrEmpty(name)));
            }
        }

        /// <summary>
        /// Refreshes the ignored labels, then writes the group into the stored map under the
        /// normalised path. Both callers run it inside their open transaction.
        /// </summary>
        private static void SaveGroup(Document doc, string path, PlacementGroup group)
        {
            RefreshIgnoredNames(doc, path, group, null);
            BlockLinkMap map = BlockLinkStorage.LoadMap(doc);
            map.Groups[BlockLinkStorage.NormalizeKey(path)] = group;
            BlockLinkStorage.SaveMap(doc, map);
        }

        /// <summary>
        /// A link whose normal has a Z component under 0.5 is tilted more than 60° from horizontal
        /// and is treated as a side view: only in-plane moves are made and rotations are not
        /// compared.
        /// </summary>
        internal static bool IsSideView(Transform transform)
        {
            return Math.Abs(transform.BasisZ.Z) < 0.5;
        }

        /// <summary>
        /// Link rotation about the model Z axis, read from the direction of its X basis.
        /// </summary>
        internal static double GetTransformRotation(Transform transform)
        {
            return Math.Atan2(transform.BasisX.Y, transform.BasisX.X);
        }

        /// <summary>
        /// Maps any angle into [0, 2π): -π/2 becomes 3π/2 and 5π becomes π.
        /// </summary>
        internal static double NormalizeAngle(double angle)
        {
            double fullTurn = Math.PI * 2.0;
            angle = angle % fullTurn;
            // The C# remainder keeps the sign of the dividend, so negative angles need one turn
            // added.
            if (angle < 0.0)
            {
                angle += fullTurn;
            }
            return angle;
        }

        /// <summary>
        /// Smallest gap between two angles, in [0, π]: 350° and 10° differ by 340° raw, which
        /// becomes 20°.
        /// </summary>
        internal static double AngleDifference(double first, double second)
        {
            double difference = Math.Abs(NormalizeAngle(first) - NormalizeAngle(second));
            if (!(difference > Math.PI))
            {
                return difference;
            }
            return Math.PI * 2.0 - difference;
        }

        /// <summary>
        /// Turns a block's drawing position and angle into the model point and rotation for its
        /// instance. The placement offset (OffsetY along the block's X, Rotation along its Y) is
        /// rotated by the block angle and added, so angle 90° with OffsetY 50 shifts the point by
        /// (0,50). The sum is divided by MM to feet and mapped by the link transform. The rotation
        /// adds the link rotation and OffsetX, which holds degrees.
        /// </summary>
        internal static void ComputeBlockPoint(double x, double y, double angle, PlacedBlock placement, Transform transform, out XYZ point, out double rotation)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double offsetX = placement.OffsetY * cos - placement.Rotation * sin;
            double offsetY = placement.OffsetY * sin + placement.Rotation * cos;
            point = transform.OfPoint(new XYZ((x + offsetX) / MM, (y + offsetY) / MM, 0d));
            rotation = NormalizeAngle(angle + GetTransformRotation(transform) + placement.OffsetX * Math.PI / 180.0);
        }

        /// <summary>
        /// Inverse of ComputeBlockPoint for an instance without a stored position: recovers the
        /// block angle from the instance rotation (or uses storedAngle in side views, where
        /// rotation is not tracked) and subtracts the rotated offset from the instance's local
        /// position in drawing units.
        /// </summary>
        internal static void ComputeInstanceState(FamilyInstance instance, PlacedBlock placement, Transform transform, bool sideView, double storedAngle, out double x, out double y, out double angle)
        {
            XYZ point = (instance.Location as LocationPoint).Point;
            angle = (sideView ? storedAngle : NormalizeAngle(GetInstanceAngle(instance) - GetTransformRotation(transform) - placement.OffsetX * Math.PI / 180.0));
            XYZ local = transform.Inverse.OfPoint(point);
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            x = local.X * MM - (placement.OffsetY * cos - placement.Rotation * sin);
            y = local.Y * MM - (placement.OffsetY * sin + placement.Rotation * cos);
        }

        /// <summary>
        /// A tag has a stored model position when any of Angle, LeaderX and LeaderY is nonzero; a
        /// tag with all three at zero takes the absolute, offset-based path instead.
        /// </summary>
        private static bool HasStoredLocation(TagRecord tag)
        {
            if (tag != null && (tag.Angle != 0d || tag.LeaderX != 0d || tag.LeaderY != 0d))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works out where the block should now be in the drawing from the instance's current
        /// state. With a stored position it uses deltas: the model move since the tag was written
        /// is taken into the link frame, scaled to drawing units and added to the stored block
        /// origin, and the block angle changes by as much as the instance rotation did. An instance
        /// moved 1 ft along the link X with mmPerUnit 1 yields an origin 304.8 units further along
        /// X.
        /// </summary>
        internal static void ComputeFromState(FamilyInstance instance, TagRecord tag, PlacedBlock placement, Transform transform, bool sideView, out double x, out double y, out double angle)
        {
            if (!HasStoredLocation(tag))
            {
                ComputeInstanceState(instance, placement, transform, sideView, tag.Height, out x, out y, out angle);
                return;
            }
            XYZ point = (instance.Location as LocationPoint).Point;
            // OfVector on the inverse ignores the link's translation, as a displacement needs.
            XYZ delta = transform.Inverse.OfVector(point - new XYZ(tag.Angle, tag.LeaderX, tag.LeaderY));
            x = tag.OffsetX + delta.X * MM;
            y = tag.OffsetY + delta.Y * MM;
            // Side views keep the stored block angle because instance rotation is not followed
            // there.
            angle = (sideView ? tag.Height : NormalizeAngle(tag.Height + GetInstanceAngle(instance) - tag.Scale));
        }

        /// <summary>
        /// Plan rotation of a point-based instance in [0, 2π); 0 for any other location or on
        /// failure.
        /// </summary>
        internal static double GetInstanceAngle(FamilyInstance instance)
        {
            try
            {
                return NormalizeAngle((instance.Location as LocationPoint)?.Rotation ?? 0.0);
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Same path, or failing that the same file name ignoring case, so a link is still
        /// recognised after its folder changes.
        /// </summary>
        internal static bool NamesMatch(string first, string second)
        {
            if (!RevisionUtilities.AreSamePath(first, second))
            {
                return string.Equals(RevisionUtilities.GetFileNameOrDefault(first), RevisionUtilities.GetFileNameOrDefault(second), StringComparison.OrdinalIgnoreCase);
            }
            return true;
        }

        /// <summary>
        /// Finds the import instance of an external CAD link for a path. The first exact path match
        /// returns at once; otherwise the first link with the same file name is kept as fallback.
        /// Elements that throw are skipped, and the result is null when nothing matches. The
        /// transform returned is that of the import instance found.
        /// </summary>
        internal static LinkedFileInfo FindLinkCandidate(Document doc, string path)
        {
            LinkedFileInfo fallback = null;
            using (FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)))
            {
                foreach (Element element in collector)
                {
                    try
                    {
                        if (!(doc.GetElement(element.GetTypeId()) is CADLinkType linkType) || !linkType.IsExternalFileReference())
                        {
                            continue;
                        }
                        string linkPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(linkType.GetExternalFileReference().GetAbsolutePath());
                        LinkedFileInfo info = new LinkedFileInfo
                        {
                            FilePath = linkPath,
                            Transform = (element as ImportInstance).GetTransform(),
                            TypeId = linkType.Id
                        };
                        if (RevisionUtilities.AreSamePath(linkPath, path))
                        {
                            return info;
                        }
                        if (fallback == null && string.Equals(RevisionUtilities.GetFileNameOrDefault(linkPath), RevisionUtilities.GetFileNameOrDefault(path), StringComparison.OrdinalIgnoreCase))
                        {
                            fallback = info;
                        }
                    }
                    catch
                    {
                    }
                }
                return fallback;
            }
        }

        /// <summary>
        /// Maps each tag Id (the block handle) to its instance and tag for the given link path;
        /// when two instances carry the same Id the first one found wins.
        /// </summary>
        internal static Dictionary<string, KeyValuePair<FamilyInstance, TagRecord>> MapInstancesByName(Document doc, string path)
        {
            Dictionary<string, KeyValuePair<FamilyInstance, TagRecord>> result = new Dictionary<string, KeyValuePair<FamilyInstance, TagRecord>>(StringComparer.OrdinalIgnoreCase);
            using (FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)))
            {
                foreach (Element element in collector)
                {
                    TagRecord tag = TagStorage.FindTag(element, path);
                    if (tag != null && !result.ContainsKey(tag.Id))
                    {
                        result[tag.Id] = new KeyValuePair<FamilyInstance, TagRecord>(element as FamilyInstance, tag);
                    }
                }
                // The Ids also go into the session cache, which feeds the ignored-name set.
                CacheNames(doc, path, result.Keys);
                return result;
            }
        }

        /// <summary>
        /// LinkId is looked up as an element unique id; the result is null when it is empty or does
        /// not name a family symbol.
        /// </summary>
        internal static FamilySymbol ResolveSymbol(Document doc, PlacedBlock placement)
        {
            if (placement != null && !string.IsNullOrEmpty(placement.LinkId))
            {
                return doc.GetElement(placement.LinkId) as FamilySymbol;
            }
            return null;
        }

        /// <summary>
        /// Compares the drawing's blocks with the model and returns review rows sorted by match
        /// level, then naturally by block code. Low rows are existing instances to update or
        /// untagged instances to link; LowAlt rows are blocks to place or copy; High rows are
        /// tagged instances whose block is gone. The document is not modified here, and summary
        /// receives the localised counts. A null blocks list makes it read the link file.
        /// </summary>
        internal static List<ColumnRevisionRow> BuildRevisionRows(Document doc, LinkedFileInfo link, PlacementGroup group, List<RowSnapshot> blocks, out string summary)
        {
            LoadCadUnits(doc, link.TypeId);
            List<ColumnRevisionRow> rows = new List<ColumnRevisionRow>();
            bool sideView = IsSideView(link.Transform);
            blocks = blocks ?? ReadCadBlocks(link.FilePath);
            SpatialIndex index = null;
            HashSet<string> ignored = null;
            Dictionary<string, KeyValuePair<FamilyInstance, TagRecord>> linked = MapInstancesByName(doc, link.FilePath);
            HashSet<string> matchedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int unchanged = 0;
            int unresolved = 0;
            string member = Lang.T(Resources.Strings.CJN(), Resources.Strings.CJn());
            // Families used by the group's placements. Candidates are point-based instances of
            // those families with no tag for this link, the pool for linking existing instances to
            // blocks.
            HashSet<ElementId> familyIds = new HashSet<ElementId>(group.Placements.Select((PlacedBlock placed) => ResolveSymbol(doc, placed)?.Family?.Id).Where((ElementId id) => id != null));
            List<FamilyInstance> candidates = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where((FamilyInstance fi) => fi.Symbol != null && familyIds.Contains(fi.Symbol.Family.Id) && fi.Location is LocationPoint && TagStorage.FindTag(fi, link.FilePath) == null)
                .ToList();
            // An instance claimed by one block is not offered to any later block in this run.
            HashSet<ElementId> claimed = new HashSet<ElementId>();
            List<Tuple<RowSnapshot, PlacedBlock, FamilySymbol>> deferred = new List<Tuple<RowSnapshot, PlacedBlock, FamilySymbol>>();
            foreach (RowSnapshot block in blocks)
            {
                // Placement is chosen by block name, so all inserts of one block share one offset
                // and family type.
                PlacedBlock placement = group.FindPlacement(block.Code);
                if (linked.TryGetValue(block.Label, out var pair))
                {
                    matchedKeys.Add(block.Label);
                    FamilyInstance instance = pair.Key;
                    TagRecord tag = pair.Value;
                    FamilySymbol symbol = ((placement != null) ? ResolveSymbol(doc, placement) : null);
                    // Both positions are drawing coordinates: the current insertion point and the
                    // one stored in the tag at the last sync.
                    double distance = Math.Sqrt((block.OriginX - tag.OffsetX) * (block.OriginX - tag.OffsetX) + (block.OriginY - tag.OffsetY) * (block.OriginY - tag.OffsetY));
                    bool moved = distance > MmToCadUnits(1d);
                    // 0.0017453292519943296 rad is 0.1°. Rotation is not compared in side views,
                    // where instances are only moved in plane.
                    bool rotated = !sideView && AngleDifference(block.Width, tag.Height) > 0.0017453292519943296;
                    bool typeChanged = symbol != null && instance.Symbol.Id != symbol.Id;
                    // Blocks with nothing to do are only counted and produce no row.
                    if (!moved && !rotated && !typeChanged)
                    {
                        unchanged++;
                        continue;
                    }
                    // Drifted means the instance was moved or turned in the model after its tag
                    // was written. Such rows start unchecked, because applying them through
                    // MoveByDelta puts the instance at its stored position plus the drawing change
                    // and drops that model edit.
                    bool drifted = HasDrifted(instance, tag);
                    List<string> details = new List<string>();
                    if (moved)
                    {
                        // Side views report the X and Y change separately; plan reports the
                        // straight-line distance, both converted to millimetres.
                        details.Add(sideView
                            ? Lang.T(Resources.Strings.CJP() + ProjUnits.LenMm((block.OriginX - tag.OffsetX) * mmPerUnit, true) + Resources.Strings.CJp() + ProjUnits.LenMm((block.OriginY - tag.OffsetY) * mmPerUnit, true), Resources.Strings.CJQ() + ProjUnits.LenMm((block.OriginX - tag.OffsetX) * mmPerUnit, true) + Resources.Strings.CJq() + ProjUnits.LenMm((block.OriginY - tag.OffsetY) * mmPerUnit, true))
                            : Lang.T(ProjUnits.LenMm(distance * mmPerUnit, true) + Resources.Strings.CJO(), Resources.Strings.CJo() + ProjUnits.LenMm(distance * mmPerUnit, true)));
                    }
                    if (rotated)
                    {
                        details.Add(Lang.T(ProjUnits.Ang(AngleDifference(block.Width, tag.Height), true) + Resources.Strings.PJ(), Resources.Strings.CJR() + ProjUnits.Ang(AngleDifference(block.Width, tag.Height), true)));
                    }
                    if (typeChanged)
                    {
                        details.Add(instance.Symbol.Name + Resources.Strings.bj() + symbol.Name);
                    }
                    if (drifted)
                    {
                        details.Add(Lang.T(Resources.Strings.CJr(), Resources.Strings.CJS()));
                    }
                    // isSelected, isLocked and IsLocked record which of move, rotate and type
                    // change were found; familySymbol is set only when the type changes.
                    rows.Add(new BlockRevisionRow
                    {
                        typeInfo = MatchLevel.Low,
                        TypeId = instance.Id,
                        snapshot = block,
                        tag = tag,
                        familySymbol = (typeChanged ? symbol : null),
                        placement = (placement ?? new PlacedBlock()),
                        isSelected = moved,
                        isLocked = rotated,
                        IsLocked = typeChanged,
                        Member = member,
                        Level = GetLevelName(doc, instance),
                        Label = block.Code,
                        Kind = (typeChanged ? Lang.T(Resources.Strings.CJu(), Resources.Strings.CJV()) : (sideView ? Lang.T(Resources.Strings.CJt(), Resources.Strings.CJU()) : Lang.T(Resources.Strings.CJs(), Resources.Strings.CJT()))),
                        Detail = string.Join(Resources.Strings.om(), details),
                        IsChecked = !drifted,
                        Applicable = true
                    });
                }
                else
                {
                    // Blocks whose name has no placement are not mapped to any family and produce
                    // no row.
                    if (placement == null)
                    {
                        continue;
                    }
                    FamilySymbol symbol = ResolveSymbol(doc, placement);
                    double nearDistance = 0.0;
                    // First try an untagged instance of the same family whose centre lies on the
                    // block; a match becomes a checked linking row (isVisible) that at most swaps
                    // the type.
                    FamilyInstance near = ((symbol == null) ? null : FindInstanceInBounds(candidates, claimed, symbol, block, placement, link.Transform, sideView, out nearDistance));
                    if (near != null)
                    {
                        claimed.Add(near.Id);
                        // Candidates share the family, so only the type within it can differ.
                        bool swap = near.Symbol.Id != symbol.Id;
                        rows.Add(new BlockRevisionRow
                        {
                            typeInfo = MatchLevel.Low,
                            TypeId = near.Id,
                            snapshot = block,
                            placement = placement,
                            familySymbol = (swap ? symbol : null),
                            isVisible = true,
                            isSelected = true,
                            isLocked = !sideView,
                            IsLocked = swap,
                            Member = member,
                            Level = GetLevelName(doc, near),
                            Label = block.Code,
                            Kind = Lang.T(Resources.Strings.CJv(), Resources.Strings.CJW()),
                            Detail = Lang.T(ProjUnits.LenMm(nearDistance * mmPerUnit, true) + Resources.Strings.CJw() + near.Symbol.FamilyName + Resources.Strings.cM() + near.Symbol.Name, $"{near.Symbol.FamilyName}{Resources.Strings.cM()}{near.Symbol.Name}{Resources.Strings.gI()}{ProjUnits.LenMm(nearDistance * mmPerUnit, true)}{Resources.Strings.CJX()}") + (swap ? (Resources.Strings.bj() + symbol.Name) : Resources.Strings.p()),
                            IsChecked = true,
                            Applicable = true
                        });
                        continue;
                    }
                    // Next, the nearest untagged instance within 3000 mm is offered unchecked as a
                    // link-only row (isDirty), which ApplyRevisions tags without moving.
                    double farDistance = 0.0;
                    FamilyInstance far = ((symbol == null) ? null : FindNearestUnlinked(candidates, claimed, symbol, block, link.Transform, MmToCadUnits(3000d), out farDistance));
                    if (far != null)
                    {
                        claimed.Add(far.Id);
                        rows.Add(new BlockRevisionRow
                        {
                            typeInfo = MatchLevel.Low,
                            TypeId = far.Id,
                            snapshot = block,
                            placement = placement,
                            isVisible = true,
                            isDirty = true,
                            Member = member,
                            Level = GetLevelName(doc, far),
                            Label = block.Code,
                            Kind = Lang.T(Resources.Strings.CJx(), Resources.Strings.CJY()),
                            Detail = Lang.T(Resources.Strings.CJy() + ProjUnits.LenMm(farDistance * mmPerUnit, true) + Resources.Strings.CJZ() + far.Symbol.FamilyName + Resources.Strings.cM() + far.Symbol.Name + Resources.Strings.CJz(), $"{Resources.Strings.CjA()}{far.Symbol.FamilyName}{Resources.Strings.cM()}{far.Symbol.Name}{Resources.Strings.Cja()}{ProjUnits.LenMm(farDistance * mmPerUnit, true)}{Resources.Strings.CjB()}"),
                            IsChecked = false,
                            Applicable = true
                        });
                        continue;
                    }
                    // Side-view blocks are not placed from scratch; they are deferred and later
                    // resolved by copying a tagged instance with the same block name.
                    if (sideView)
                    {
                        deferred.Add(Tuple.Create(block, placement, symbol));
                        continue;
                    }
                    // Loaded once on first need. A handle that was linked before but has no
                    // instance now gets an unchecked row instead of a checked placement.
                    ignored = ignored ?? GetIgnoredNames(doc, link.FilePath);
                    if (ignored.Contains(block.Label))
                    {
                        rows.Add(new BlockRevisionRow
                        {
                            typeInfo = MatchLevel.LowAlt,
                            snapshot = block,
                            familySymbol = symbol,
                            placement = placement,
                            Member = member,
                            Level = Resources.Strings.p(),
                            Label = block.Code,
                            Kind = Lang.T(Resources.Strings.Cjb(), Resources.Strings.CjC()),
                            Detail = Lang.T(Resources.Strings.Cjc(), Resources.Strings.CjD()),
                            IsChecked = false,
                            Applicable = (symbol != null)
                        });
                        continue;
                    }
                    // Built lazily, once, from all model instances except those already tagged for
                    // this link. An instance found on the block is reported as a possible overlap
                    // and the row starts unchecked.
                    index = index ?? new SpatialIndex(doc, link.Transform, linked.Values.Select((KeyValuePair<FamilyInstance, TagRecord> entry) => entry.Key.Id));
                    FamilyInstance nearest = index.FindNearest(block);
                    rows.Add(new BlockRevisionRow
                    {
                        typeInfo = MatchLevel.LowAlt,
                        snapshot = block,
                        familySymbol = symbol,
                        placement = placement,
                        Member = member,
                        Level = Resources.Strings.p(),
                        Label = block.Code,
                        Kind = ((nearest != null) ? Lang.T(Resources.Strings.Cjd(), Resources.Strings.CjE()) : Lang.T(Resources.Strings.ZW(), Resources.Strings.Zw())),
                        Detail = ((symbol == null) ? Lang.T(Resources.Strings.CjH(), Resources.Strings.Cjh()) : ((nearest != null) ? Lang.T(Resources.Strings.Cjf() + nearest.Symbol.FamilyName + Resources.Strings.cM() + nearest.Symbol.Name + Resources.Strings.CjG(), nearest.Symbol.FamilyName + Resources.Strings.cM() + nearest.Symbol.Name + Resources.Strings.Cjg()) : (symbol.FamilyName + Resources.Strings.cM() + symbol.Name + (block.IsFixed ? Lang.T(Resources.Strings.Cje(), Resources.Strings.CjF()) : Resources.Strings.p())))),
                        IsChecked = (symbol != null && nearest == null),
                        Applicable = (symbol != null)
                    });
                }
            }
            // Sources are tagged instances whose block is still in the drawing plus untagged
            // instances linked in this run, each with its drawing position.
            if (deferred.Count > 0)
            {
                ignored = ignored ?? GetIgnoredNames(doc, link.FilePath);
                Transform inverse = link.Transform.Inverse;
                List<Tuple<string, double, double, FamilyInstance>> placedSources = new List<Tuple<string, double, double, FamilyInstance>>();
                foreach (KeyValuePair<string, KeyValuePair<FamilyInstance, TagRecord>> entry in linked.Where((KeyValuePair<string, KeyValuePair<FamilyInstance, TagRecord>> item) => matchedKeys.Contains(item.Key)))
                {
                    placedSources.Add(Tuple.Create(entry.Value.Value.Description, entry.Value.Value.OffsetX, entry.Value.Value.OffsetY, entry.Value.Key));
                }
                foreach (BlockRevisionRow row in rows.OfType<BlockRevisionRow>().Where((BlockRevisionRow item) => item.isVisible && item.snapshot != null))
                {
                    FamilyInstance rowInstance = doc.GetElement(row.TypeId) as FamilyInstance;
                    if (rowInstance != null)
                    {
                        placedSources.Add(Tuple.Create(row.snapshot.Code, row.snapshot.OriginX, row.snapshot.OriginY, rowInstance));
                    }
                }
                foreach (Tuple<RowSnapshot, PlacedBlock, FamilySymbol> item in deferred)
                {
                    RowSnapshot target = item.Item1;
                    // The nearest source with the same block name, by squared distance in drawing
                    // units, becomes the copy template and gives the depth for the overlap search.
                    Tuple<string, double, double, FamilyInstance> source = placedSources
                        .Where((Tuple<string, double, double, FamilyInstance> candidate) => string.Equals(candidate.Item1, target.Code, StringComparison.OrdinalIgnoreCase) && candidate.Item4.Location is LocationPoint)
                        .OrderBy((Tuple<string, double, double, FamilyInstance> candidate) => (candidate.Item2 - target.OriginX) * (candidate.Item2 - target.OriginX) + (candidate.Item3 - target.OriginY) * (candidate.Item3 - target.OriginY))
                        .FirstOrDefault();
                    // A deferred block with no source is only counted in the summary as
                    // unresolved.
                    if (source == null)
                    {
                        unresolved++;
                        continue;
                    }
                    FamilyInstance sourceInstance = source.Item4;
                    bool isIgnored = ignored.Contains(target.Label);
                    // Z in the link frame, in feet; FindNearest then looks only at instances
                    // within 300 mm (0.984 ft) of that depth.
                    double elevation = inverse.OfPoint((sourceInstance.Location as LocationPoint).Point).Z;
                    index = index ?? new SpatialIndex(doc, link.Transform, linked.Values.Select((KeyValuePair<FamilyInstance, TagRecord> entry) => entry.Key.Id));
                    // Ignored handles skip the overlap search and their row starts unchecked.
                    FamilyInstance nearest = (isIgnored ? null : index.FindNearest(target, elevation));
                    rows.Add(new BlockRevisionRow
                    {
                        typeInfo = MatchLevel.LowAlt,
                        snapshot = target,
                        familySymbol = item.Item3,
                        placement = item.Item2,
                        elementId = sourceInstance.Id,
                        Member = member,
                        Level = GetLevelName(doc, sourceInstance),
                        Label = target.Code,
                        Kind = (isIgnored ? Lang.T(Resources.Strings.Cjb(), Resources.Strings.CjC()) : ((nearest != null) ? Lang.T(Resources.Strings.Cjd(), Resources.Strings.CjE()) : Lang.T(Resources.Strings.CjI(), Resources.Strings.Cji()))),
                        Detail = (isIgnored ? Lang.T(Resources.Strings.Cjk(), Resources.Strings.CjL()) : ((nearest == null) ? Lang.T(sourceInstance.Symbol.FamilyName + Resources.Strings.cM() + sourceInstance.Symbol.Name + Resources.Strings.CjJ(), Resources.Strings.Cjj() + sourceInstance.Symbol.FamilyName + Resources.Strings.cM() + sourceInstance.Symbol.Name + Resources.Strings.CjK()) : Lang.T(Resources.Strings.Cjf() + nearest.Symbol.FamilyName + Resources.Strings.cM() + nearest.Symbol.Name + Resources.Strings.CjG(), nearest.Symbol.FamilyName + Resources.Strings.cM() + nearest.Symbol.Name + Resources.Strings.Cjg()))),
                        IsChecked = (!isIgnored && nearest == null),
                        Applicable = true
                    });
                }
            }
            // Tagged instances whose handle is no longer in the drawing. In plan they are offered
            // for deletion; in side views isPinned makes ApplyRevisions only remove the tag. All
            // start unchecked.
            foreach (KeyValuePair<string, KeyValuePair<FamilyInstance, TagRecord>> entry in linked.Where((KeyValuePair<string, KeyValuePair<FamilyInstance, TagRecord>> item) => !matchedKeys.Contains(item.Key)))
            {
                rows.Add(new BlockRevisionRow
                {
                    typeInfo = MatchLevel.High,
                    TypeId = entry.Value.Key.Id,
                    tag = entry.Value.Value,
                    isPinned = sideView,
                    Member = member,
                    Level = GetLevelName(doc, entry.Value.Key),
                    Label = entry.Value.Value.Description,
                    Kind = (sideView ? Lang.T(Resources.Strings.CjM(), Resources.Strings.Cjm()) : Lang.T(Resources.Strings.Zx(), Resources.Strings.Cjl())),
                    Detail = (sideView ? Lang.T(Resources.Strings.CjO(), Resources.Strings.Cjo()) : Lang.T(Resources.Strings.CjN(), Resources.Strings.Cjn())),
                    IsChecked = false
                });
            }
            int linkedCount = rows.OfType<BlockRevisionRow>().Count((BlockRevisionRow row) => row.isVisible);
            // Linking rows are Low too, so the changed count is Low rows minus linking rows.
            int changedCount = rows.Count((ColumnRevisionRow row) => row.typeInfo == MatchLevel.Low) - linkedCount;
            int addCount = rows.Count((ColumnRevisionRow row) => row.typeInfo == MatchLevel.LowAlt);
            int removeCount = rows.Count((ColumnRevisionRow row) => row.typeInfo == MatchLevel.High);
            string prefix = (sideView ? Resources.Strings.CjP() : Resources.Strings.p());
            string counts = Resources.Strings.Cjp() + linkedCount + Resources.Strings.bYn() + changedCount + Resources.Strings.CjQ() + addCount + Resources.Strings.om() + (sideView ? Resources.Strings.CjM() : Resources.Strings.Zx()) + Resources.Strings.gI() + removeCount + Resources.Strings.Cjq() + unchanged;
            string missing = ((unresolved > 0) ? (Resources.Strings.CjR() + unresolved) : Resources.Strings.p());
            string text = prefix + counts + missing;
            string prefix2 = (sideView ? Resources.Strings.Cjr() : Resources.Strings.p());
            string counts2 = Resources.Strings.CjS() + linkedCount + Resources.Strings.Cjs() + changedCount + Resources.Strings.CjT() + addCount + Resources.Strings.om() + (sideView ? Resources.Strings.CjU() : Resources.Strings.Cjt()) + Resources.Strings.gI() + removeCount + Resources.Strings.Cju() + unchanged;
            string missing2 = ((unresolved > 0) ? (Resources.Strings.CjV() + unresolved) : Resources.Strings.p());
            summary = Lang.T(text, prefix2 + counts2 + missing2);
            // Ordering relies on the numeric values of MatchLevel, then the natural order of the
            // block code.
            return rows.OrderBy((ColumnRevisionRow row) => (int)row.typeInfo).ThenBy((ColumnRevisionRow row) => row.Label, NaturalStringComparer.Instance).ToList();
        }

        /// <summary>
        /// Closest untagged instance of the symbol's family to the block centre (or insertion point
        /// without extents), within maxDistance inclusive; on equal distance the later candidate
        /// wins. When none qualifies, the result is null and distance is left at maxDistance.
        /// </summary>
        private static FamilyInstance FindNearestUnlinked(List<FamilyInstance> candidates, HashSet<ElementId> claimed, FamilySymbol symbol, RowSnapshot block, Transform transform, double maxDistance, out double distance)
        {
            distance = 0.0;
            FamilyInstance best = null;
            double bestDistance = maxDistance;
            Transform inverse = transform.Inverse;
            double targetX = (block.IsHiddenRow ? block.Height : block.OriginX);
            double targetY = (block.IsHiddenRow ? block.Depth : block.OriginY);
            foreach (FamilyInstance candidate in candidates)
            {
                if (claimed.Contains(candidate.Id) || candidate.Symbol.Family.Id != symbol.Family.Id || !TryGetInstanceCenter(candidate, inverse, out var x, out var y))
                {
                    continue;
                }
                double current = Math.Sqrt((x - targetX) * (x - targetX) + (y - targetY) * (y - targetY));
                if (current <= bestDistance)
                {
                    bestDistance = current;
                    best = candidate;
                }
            }
            distance = bestDistance;
            return best;
        }

        /// <summary>
        /// Among unclaimed candidates of the same family that TryGetBlockDistance accepts, prefers
        /// the one closest to the block. Distances within 1 mm of each other are a tie, and in side
        /// views the one nearer the link plane (smallest |Z| in the link frame) wins; in plan every
        /// depth is 0, so the earlier candidate stays.
        /// </summary>
        private static FamilyInstance FindInstanceInBounds(List<FamilyInstance> candidates, HashSet<ElementId> claimed, FamilySymbol symbol, RowSnapshot block, PlacedBlock placement, Transform transform, bool sideView, out double distance)
        {
            distance = 0.0;
            FamilyInstance best = null;
            double bestDistance = double.MaxValue;
            double bestDepth = double.MaxValue;
            Transform inverse = transform.Inverse;
            foreach (FamilyInstance candidate in candidates)
            {
                if (claimed.Contains(candidate.Id) || candidate.Symbol.Family.Id != symbol.Family.Id || !TryGetInstanceCenter(candidate, inverse, out var x, out var y) || !TryGetBlockDistance(block, x, y, out var current))
                {
                    continue;
                }
                double depth = (sideView ? Math.Abs(inverse.OfPoint((candidate.Location as LocationPoint).Point).Z) : 0.0);
                if (current < bestDistance - MmToCadUnits(1d) || (Math.Abs(current - bestDistance) <= MmToCadUnits(1d) && depth < bestDepth))
                {
                    bestDistance = current;
                    bestDepth = depth;
                    best = candidate;
                }
            }
            distance = bestDistance;
            return best;
        }

        /// <summary>
        /// Carries out the checked and applicable rows in one transaction and returns a localised
        /// summary plus up to ten distinct error messages. Each row runs in its own try, so one
        /// failure is counted and the rest go on. The group is saved before commit, so calibrated
        /// offsets and labels are stored with the model changes; drift messages and the CAD link
        /// reload happen only after a successful commit.
        /// </summary>
        internal static string ApplyRevisions(Document doc, LinkedFileInfo link, PlacementGroup group, Level level, List<ColumnRevisionRow> revisionRows)
        {
            LoadCadUnits(doc, link.TypeId);
            List<BlockRevisionRow> selected = revisionRows.OfType<BlockRevisionRow>().Where((BlockRevisionRow row) => row.IsChecked && row.Applicable).ToList();
            bool sideView = IsSideView(link.Transform);
            int updated = 0;
            int added = 0;
            int deleted = 0;
            int failed = 0;
            int linkedCount = 0;
            List<string> errors = new List<string>();
            Dictionary<string, JArray> drift = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);
            BlockLinkMap map = BlockLinkStorage.LoadMap(doc);
            // RevitUpdater.trackDrift is true only for the duration of this transaction and is
            // reset in finally even when commit throws.
            RevitUpdater.trackDrift = true;
            string result;
            try
            {
                using (Transaction transaction = new Transaction(doc, Resources.Strings.Cjv()))
                {
                    transaction.Start();
                    foreach (BlockRevisionRow row in selected)
                    {
                        try
                        {
                            // High rows: in side views only this link's tag is removed and the
                            // instance stays; in plan the instance is deleted.
                            if (row.typeInfo == MatchLevel.High)
                            {
                                if (row.isPinned)
                                {
                                    Element element = doc.GetElement(row.TypeId);
                                    if (element != null)
                                    {
                                        TagStorage.RemoveTag(element, link.FilePath);
                                    }
                                }
                                else
                                {
                                    doc.Delete(row.TypeId);
                                }
                                deleted++;
                                continue;
                            }
                            if (row.typeInfo == MatchLevel.Low)
                            {
                                FamilyInstance instance = doc.GetElement(row.TypeId) as FamilyInstance;
                                if (instance == null)
                                {
                                    failed++;
                                    continue;
                                }
                                // Link-only rows just get a tag for the block at the instance's
                                // current position; nothing moves.
                                if (row.isDirty)
                                {
                                    StoreBlockState(instance, row.snapshot, link.FilePath, sideView);
                                    linkedCount++;
                                    continue;
                                }
                                // A linking row whose placement was never measured takes its
                                // offsets from this instance, the angle offset included in plan.
                                if (row.isVisible && NeedsCalibration(row.placement) && instance.Location is LocationPoint)
                                {
                                    CalibrateOffsets(instance, row.snapshot, row.placement, link.Transform, !sideView);
                                }
                                // Linking rows keep their position; update rows move from the
                                // stored state by the drawing's change.
                                if (row.isVisible)
                                {
                                    SwapSymbol(doc, instance, row.familySymbol);
                                }
                                else
                                {
                                    MoveByDelta(doc, instance, row.tag, row.snapshot, row.placement, link.Transform, sideView, row.familySymbol);
                                }
                                // The tag is written before CollectDrift, which skips this link's
                                // tags and recomputes the block positions stored by other links
                                // that also tag this instance.
                                StoreBlockState(instance, row.snapshot, link.FilePath, sideView);
                                CollectDrift(doc, instance, link.FilePath, map, drift);
                                if (row.isVisible)
                                {
                                    linkedCount++;
                                }
                                else
                                {
                                    updated++;
                                }
                            }
                            else
                            {
                                // elementId is set only by the deferred side-view rows, which copy
                                // a tagged source instance instead of placing a new one.
                                if (row.elementId != null)
                                {
                                    FamilyInstance source = doc.GetElement(row.elementId) as FamilyInstance;
                                    TagRecord sourceTag = ((source != null) ? TagStorage.FindTag(source, link.FilePath) : null);
                                    if (sourceTag == null)
                                    {
                                        failed++;
                                        errors.Add(Lang.T(Resources.Strings.CjW(), Resources.Strings.Cjw()));
                                        continue;
                                    }
                                    FamilyInstance copy = CopyInstance(doc, source, sourceTag, row.snapshot, row.familySymbol, link.Transform);
                                    if (copy == null)
                                    {
                                        failed++;
                                        errors.Add(Lang.T(Resources.Strings.CjX(), Resources.Strings.Cjx()));
                                        continue;
                                    }
                                    // Copies are tagged as side view, the only case that creates
                                    // them.
                                    StoreBlockState(copy, row.snapshot, link.FilePath, true);
                                    added++;
                                    continue;
                                }
                                // Placing from scratch needs a level for the new instance's
                                // elevation.
                                if (level == null)
                                {
                                    failed++;
                                    errors.Add(Lang.T(Resources.Strings.CjY(), Resources.Strings.Cjy()));
                                    continue;
                                }
                                // A placement never measured is calibrated from this first
                                // instance's bounding box.
                                FamilyInstance placed = PlaceInstance(doc, row.snapshot, row.placement, row.familySymbol, level, link.Transform);
                                if (NeedsCalibration(row.placement))
                                {
                                    CalibrateFromBounds(doc, placed, row.snapshot, row.placement, link.Transform);
                                }
                                StoreBlockState(placed, row.snapshot, link.FilePath, false);
                                added++;
                            }
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            errors.Add(row.Label + Resources.Strings.oZ() + ex.Message);
                        }
                    }
                    SaveGroup(doc, link.FilePath, group);
                    QUANOVIO.TxCheck.CommitOrThrow(transaction);
                }
            }
            finally
            {
                RevitUpdater.trackDrift = false;
            }
            // Drift for other links is sent only once the transaction has committed.
            WriteDriftLogs(drift);
            RevisionUtilities.ReloadCadLink(doc, link.TypeId);
            string counts = Resources.Strings.Cjp() + linkedCount + Resources.Strings.bYn() + updated + Resources.Strings.CjQ() + added + Resources.Strings.om() + (sideView ? Resources.Strings.CjM() : Resources.Strings.Zx()) + Resources.Strings.gI() + deleted;
            string failures = ((failed > 0) ? (Resources.Strings.BWH() + failed) : Resources.Strings.p());
            string text = counts + failures;
            string counts2 = Resources.Strings.CjZ() + linkedCount + Resources.Strings.Cjs() + updated + Resources.Strings.CjT() + added + Resources.Strings.om() + (sideView ? Resources.Strings.Cjz() : Resources.Strings.Cjt()) + Resources.Strings.gI() + deleted;
            string failures2 = ((failed > 0) ? (Resources.Strings.CKA() + failed) : Resources.Strings.p());
            result = Lang.T(text, counts2 + failures2);
            if (errors.Count > 0)
            {
                // Duplicate messages are merged and at most ten are appended.
                result += Resources.Strings.gz() + string.Join(Resources.Strings.aC(), errors.Distinct().Take(10));
            }
            return result;
        }

        /// <summary>
        /// Reverse comparison: for each instance tagged for this link, works out where its block
        /// should be in the drawing from how the instance now sits and compares that with the
        /// block's current position. Differences over 1 mm or 0.1° become checked Low rows whose
        /// snapshot holds the computed position and angle for PersistRevisions. Known handles with
        /// a block but no instance become unchecked High rows to restore. blocks must not be null;
        /// the file is not read here.
        /// </summary>
        internal static List<ColumnRevisionRow> BuildColumnRows(Document doc, LinkedFileInfo link, PlacementGroup group, List<RowSnapshot> blocks, out string summary)
        {
            LoadCadUnits(doc, link.TypeId);
            List<ColumnRevisionRow> rows = new List<ColumnRevisionRow>();
            bool sideView = IsSideView(link.Transform);
            string member = Lang.T(Resources.Strings.CJN(), Resources.Strings.CJn());
            // Blocks indexed by handle; a repeated handle keeps the last block.
            Dictionary<string, RowSnapshot> blocksByHandle = new Dictionary<string, RowSnapshot>(StringComparer.OrdinalIgnoreCase);
            foreach (RowSnapshot block in blocks)
            {
                if (!string.IsNullOrEmpty(block.Label))
                {
                    blocksByHandle[block.Label] = block;
                }
            }
            int unchanged = 0;
            int missing = 0;
            Dictionary<string, KeyValuePair<FamilyInstance, TagRecord>> linked = MapInstancesByName(doc, link.FilePath);
            // FileLog lines trace counts and per-instance values for diagnosis and do not change
            // the result.
            FileLog.A(Resources.Strings.CKa() + link.FilePath + Resources.Strings.CKB() + linked.Count + Resources.Strings.CKb() + blocks.Count + Resources.Strings.CKC() + sideView);
            foreach (KeyValuePair<string, KeyValuePair<FamilyInstance, TagRecord>> entry in linked)
            {
                FamilyInstance instance = entry.Value.Key;
                TagRecord tag = entry.Value.Value;
                if (!(instance.Location is LocationPoint location))
                {
                    FileLog.A(Resources.Strings.gT() + tag.Id + Resources.Strings.CKc() + instance.Id + Resources.Strings.CKD());
                    continue;
                }
                // A tagged instance whose handle is no longer in the drawing is only counted as
                // missing.
                if (!blocksByHandle.TryGetValue(tag.Id, out RowSnapshot block))
                {
                    missing++;
                    FileLog.A(Resources.Strings.gT() + tag.Id + Resources.Strings.CKc() + instance.Id + Resources.Strings.CKd());
                    continue;
                }
                // The placement is found by the tag's stored block name; without one, an empty
                // placement means zero offsets.
                PlacedBlock placement = group?.FindPlacement(tag.Description) ?? new PlacedBlock();
                ComputeFromState(instance, tag, placement, link.Transform, sideView, out var x, out var y, out var angle);
                // Distance between the computed and the current insertion point, both in drawing
                // units.
                double distance = Math.Sqrt((x - block.OriginX) * (x - block.OriginX) + (y - block.OriginY) * (y - block.OriginY));
                bool rotated = !sideView && AngleDifference(angle, block.Width) > 0.0017453292519943296;
                XYZ point = location.Point;
                FileLog.A(Resources.Strings.gT() + tag.Id + Resources.Strings.CKc() + instance.Id + Resources.Strings.gI() + tag.Description + Resources.Strings.CKE() + FileLog.A(tag.OffsetX) + Resources.Strings.T() + FileLog.A(tag.OffsetY) + Resources.Strings.CKe() + FileLog.A(tag.Height) + Resources.Strings.CKF() + FileLog.A(tag.Angle * MM) + Resources.Strings.T() + FileLog.A(tag.LeaderX * MM) + Resources.Strings.CKf() + FileLog.A(point.X * MM) + Resources.Strings.T() + FileLog.A(point.Y * MM) + Resources.Strings.CKG() + FileLog.A(x) + Resources.Strings.T() + FileLog.A(y) + Resources.Strings.CKe() + FileLog.A(angle) + Resources.Strings.CKg() + FileLog.A(block.OriginX) + Resources.Strings.T() + FileLog.A(block.OriginY) + Resources.Strings.CKe() + FileLog.A(block.Width) + Resources.Strings.CKH() + FileLog.A(distance) + Resources.Strings.acF());
                if (distance <= MmToCadUnits(1d) && !rotated)
                {
                    unchanged++;
                    continue;
                }
                List<string> details = new List<string>();
                if (distance > MmToCadUnits(1d))
                {
                    details.Add(Lang.T(Resources.Strings.CKh() + ProjUnits.LenMm(distance * mmPerUnit, true) + Resources.Strings.CKI(), Resources.Strings.CKi() + ProjUnits.LenMm(distance * mmPerUnit, true)));
                }
                if (rotated)
                {
                    details.Add(Lang.T(ProjUnits.Ang(AngleDifference(angle, block.Width), true) + Resources.Strings.CKJ(), Resources.Strings.CKj() + ProjUnits.Ang(AngleDifference(angle, block.Width), true)));
                }
                // The snapshot carries the model-derived position and angle instead of the
                // drawing's, so PersistRevisions can send them back to the drawing.
                rows.Add(new BlockRevisionRow
                {
                    typeInfo = MatchLevel.Low,
                    TypeId = instance.Id,
                    tag = tag,
                    placement = placement,
                    snapshot = new RowSnapshot
                    {
                        Label = tag.Id,
                        Code = tag.Description,
                        OriginX = x,
                        OriginY = y,
                        Width = angle,
                        IsFixed = tag.IsVisible
                    },
                    Member = member,
                    Level = GetLevelName(doc, instance),
                    Label = tag.Description,
                    Kind = Lang.T(Resources.Strings.CKK(), Resources.Strings.CKk()),
                    Detail = string.Join(Resources.Strings.om(), details),
                    IsChecked = true,
                    Applicable = true
                });
            }
            HashSet<string> ignored = GetIgnoredNames(doc, link.FilePath);
            FileLog.A(Resources.Strings.CKL() + ignored.Count + Resources.Strings.oZ() + string.Join(Resources.Strings.T(), ignored));
            // Restore candidates: handles known for the link that still exist in the drawing but
            // have no tagged instance.
            foreach (string name in ignored)
            {
                if (linked.ContainsKey(name) || !blocksByHandle.TryGetValue(name, out var block))
                {
                    continue;
                }
                rows.Add(new BlockRevisionRow
                {
                    typeInfo = MatchLevel.High,
                    snapshot = block,
                    Member = member,
                    Level = Resources.Strings.p(),
                    Label = block.Code,
                    Kind = Lang.T(Resources.Strings.CKl(), Resources.Strings.CKM()),
                    Detail = Lang.T(Resources.Strings.CKm(), Resources.Strings.CKN()),
                    IsChecked = false,
                    Applicable = true
                });
            }
            int changedCount = rows.Count((ColumnRevisionRow row) => row.typeInfo == MatchLevel.Low);
            int restoredCount = rows.Count((ColumnRevisionRow row) => row.typeInfo == MatchLevel.High);
            string counts = Resources.Strings.CKn() + changedCount + Resources.Strings.CKO() + restoredCount + Resources.Strings.Cjq() + unchanged;
            string missingText = ((missing > 0) ? (Resources.Strings.CKo() + missing) : Resources.Strings.p());
            string text = counts + missingText;
            string counts2 = Resources.Strings.CKP() + changedCount + Resources.Strings.CKp() + restoredCount + Resources.Strings.Cju() + unchanged;
            string missingText2 = ((missing > 0) ? (Resources.Strings.CKQ() + missing) : Resources.Strings.p());
            summary = Lang.T(text, counts2 + missingText2);
            FileLog.A(Resources.Strings.CKq() + summary);
            // Rows are ordered only by the natural order of block code, not by match level.
            return rows.OrderBy((ColumnRevisionRow row) => row.Label, NaturalStringComparer.Instance).ToList();
        }

        /// <summary>
        /// Writes the checked reverse-direction rows back. Each Low row's tag is rewritten so its
        /// stored block position is the computed one and its stored model position is the
        /// instance's current one, so the pair compares as in sync next time. Restored handles are
        /// dropped from the group's ignored labels. After commit, moved positions and restored
        /// handles are sent through RevitServer.Selection for the link path.
        /// </summary>
        internal static string PersistRevisions(Document doc, LinkedFileInfo link, List<ColumnRevisionRow> revisionRows)
        {
            LoadCadUnits(doc, link.TypeId);
            // Only IsChecked is tested here; Applicable is not.
            List<BlockRevisionRow> selected = revisionRows.OfType<BlockRevisionRow>().Where((BlockRevisionRow row) => row.IsChecked).ToList();
            bool sideView = IsSideView(link.Transform);
            JArray moved = new JArray();
            // High rows are not changed in the model; their handles are only collected for the
            // restore message and the label update.
            List<string> restored = selected.Where((BlockRevisionRow row) => row.typeInfo == MatchLevel.High && row.snapshot?.Label != null).Select((BlockRevisionRow row) => row.snapshot.Label).ToList();
            RevitUpdater.trackDrift = true;
            try
            {
                using (Transaction transaction = new Transaction(doc, Resources.Strings.CKR()))
                {
                    transaction.Start();
                    foreach (BlockRevisionRow row in selected.Where((BlockRevisionRow item) => item.typeInfo == MatchLevel.Low))
                    {
                        FamilyInstance instance = doc.GetElement(row.TypeId) as FamilyInstance;
                        if (instance == null)
                        {
                            // Instances deleted since the rows were built are skipped and not
                            // sent.
                            continue;
                        }
                        moved.Add(new JObject
                        {
                            [Resources.Strings.CKr()] = row.snapshot.Label,
                            [Resources.Strings.PU()] = row.snapshot.OriginX,
                            [Resources.Strings.Pu()] = row.snapshot.OriginY,
                            [Resources.Strings.BcT()] = row.snapshot.Width
                        });
                        // A copy is edited and added back, with the same new baseline that
                        // CollectDrift writes.
                        TagRecord updatedTag = row.tag.Copy();
                        updatedTag.OffsetX = row.snapshot.OriginX;
                        updatedTag.OffsetY = row.snapshot.OriginY;
                        updatedTag.Height = row.snapshot.Width;
                        updatedTag.IsLeader = sideView;
                        XYZ point = (instance.Location as LocationPoint).Point;
                        updatedTag.Angle = point.X;
                        updatedTag.LeaderX = point.Y;
                        updatedTag.LeaderY = point.Z;
                        updatedTag.Scale = GetInstanceAngle(instance);
                        TagStorage.AddTag(instance, updatedTag);
                    }
                    BlockLinkMap map = BlockLinkStorage.LoadMap(doc);
                    PlacementGroup group = BlockLinkStorage.GetGroup(map, link.FilePath);
                    // Without a stored group for the link the labels stay as they are, and
                    // restored handles are still sent.
                    if (group != null)
                    {
                        RefreshIgnoredNames(doc, link.FilePath, group, restored);
                        map.Groups[BlockLinkStorage.NormalizeKey(link.FilePath)] = group;
                        BlockLinkStorage.SaveMap(doc, map);
                    }
                    QUANOVIO.TxCheck.CommitOrThrow(transaction);
                }
            }
            finally
            {
                RevitUpdater.trackDrift = false;
            }
            // Messages go out only after commit, and each only when it has entries.
            if (moved.Count > 0)
            {
                RevitServer.Selection(link.FilePath, new JObject
                {
                    [Resources.Strings.Bcn()] = Resources.Strings.CKS(),
                    [Resources.Strings.CKs()] = link.FilePath,
                    [Resources.Strings.MX()] = moved
                });
            }
            if (restored.Count > 0)
            {
                RevitServer.Selection(link.FilePath, new JObject
                {
                    [Resources.Strings.Bcn()] = Resources.Strings.CKT(),
                    [Resources.Strings.CKs()] = link.FilePath,
                    [Resources.Strings.MX()] = new JArray(restored)
                });
            }
            string text = Resources.Strings.CKt() + moved.Count + Resources.Strings.CKU() + restored.Count + Resources.Strings.CKu();
            return Lang.T(text, Resources.Strings.CKV() + moved.Count + Resources.Strings.CKp() + restored.Count + Resources.Strings.CKv());
        }

        /// <summary>
        /// Unreviewed drawing-to-model sync: moves, turns and retypes instances whose block
        /// changed, places new instances at the group's level in plan and copies an existing one in
        /// side views. Returns how many instances were changed or created, and added lists the
        /// handles of new ones. Warnings are suppressed and a block that throws is skipped
        /// silently, so count can be less than the blocks needing work.
        /// </summary>
        internal static int ApplyBlockChanges(Document doc, LinkedFileInfo link, PlacementGroup group, List<RowSnapshot> blocks, out List<string> added)
        {
            LoadCadUnits(doc, link.TypeId);
            added = new List<string>();
            // An empty or null list returns 0 before any transaction starts.
            if (blocks == null || blocks.Count == 0)
            {
                return 0;
            }
            bool sideView = IsSideView(link.Transform);
            Dictionary<string, KeyValuePair<FamilyInstance, TagRecord>> linked = MapInstancesByName(doc, link.FilePath);
            BlockLinkMap map = BlockLinkStorage.LoadMap(doc);
            Dictionary<string, JArray> drift = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);
            Level level = null;
            try
            {
                // group.Title is looked up as the level's element unique id; a missing or invalid
                // value leaves level null, which turns off placement in plan.
                level = ((!string.IsNullOrEmpty(group.Title)) ? (doc.GetElement(group.Title) as Level) : null);
            }
            catch
            {
            }
            int count = 0;
            bool calibrated = false;
            HashSet<string> ignored = null;
            RevitUpdater.trackDrift = true;
            try
            {
                using (Transaction transaction = new Transaction(doc, Resources.Strings.CKW()))
                {
                    transaction.Start();
                    // The suppressor removes warnings so the transaction runs without prompts.
                    FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                    options.SetFailuresPreprocessor(new FailureSuppressor());
                    transaction.SetFailureHandlingOptions(options);
                    foreach (RowSnapshot block in blocks)
                    {
                        try
                        {
                            PlacedBlock placement = group.FindPlacement(block.Code);
                            if (linked.TryGetValue(block.Label, out var pair))
                            {
                                FamilyInstance instance = pair.Key;
                                TagRecord tag = pair.Value;
                                // Movement uses the placement for the current block name, else the
                                // one the instance was tagged under, else zero offsets; the type
                                // changes only when the current name has a placement.
                                PlacedBlock effective = placement ?? group.FindPlacement(tag.Description) ?? new PlacedBlock();
                                FamilySymbol symbol = ((placement != null) ? ResolveSymbol(doc, placement) : null);
                                // Thresholds here are 0.5 drawing units on either axis, not
                                // millimetres, and 0.0008726646259971648 rad, which is 0.05°.
                                bool moved = Math.Abs(block.OriginX - tag.OffsetX) > 0.5 || Math.Abs(block.OriginY - tag.OffsetY) > 0.5;
                                bool rotated = !sideView && AngleDifference(block.Width, tag.Height) > 0.0008726646259971648;
                                bool typeChanged = symbol != null && instance.Symbol.Id != symbol.Id;
                                if (!moved && !rotated && !typeChanged)
                                {
                                    continue;
                                }
                                MoveByDelta(doc, instance, tag, block, effective, link.Transform, sideView, typeChanged ? symbol : null);
                                // The tag keeps the path it was found under when it has one.
                                StoreBlockState(instance, block, tag.Name ?? link.FilePath, sideView);
                                CollectDrift(doc, instance, link.FilePath, map, drift);
                                count++;
                            }
                            else
                            {
                                // Plan placement needs a placement for the block name and a
                                // resolved level; ignored handles fall through and are not placed.
                                if (!sideView && placement != null && level != null)
                                {
                                    HashSet<string> names = ignored ?? GetIgnoredNames(doc, link.FilePath);
                                    ignored = names;
                                    if (!names.Contains(block.Label))
                                    {
                                        FamilySymbol symbol = ResolveSymbol(doc, placement);
                                        if (symbol == null)
                                        {
                                            continue;
                                        }
                                        FamilyInstance placed = PlaceInstance(doc, block, placement, symbol, level, link.Transform);
                                        if (NeedsCalibration(placement))
                                        {
                                            CalibrateFromBounds(doc, placed, block, placement, link.Transform);
                                            calibrated = true;
                                        }
                                        StoreBlockState(placed, block, link.FilePath, false);
                                        added.Add(block.Label);
                                        count++;
                                        continue;
                                    }
                                }
                                // In side views, a block not yet linked is copied from a tagged
                                // instance of the same block name.
                                if (sideView && placement != null)
                                {
                                    HashSet<string> names = ignored ?? GetIgnoredNames(doc, link.FilePath);
                                    ignored = names;
                                    if (!names.Contains(block.Label))
                                    {
                                        // Template is the tagged instance with the same block name
                                        // whose stored drawing position is nearest the new block.
                                        KeyValuePair<FamilyInstance, TagRecord>? source = linked.Values
                                            .Where((KeyValuePair<FamilyInstance, TagRecord> entry) => string.Equals(entry.Value.Description, block.Code, StringComparison.OrdinalIgnoreCase) && entry.Key.Location is LocationPoint)
                                            .OrderBy((KeyValuePair<FamilyInstance, TagRecord> entry) => (entry.Value.OffsetX - block.OriginX) * (entry.Value.OffsetX - block.OriginX) + (entry.Value.OffsetY - block.OriginY) * (entry.Value.OffsetY - block.OriginY))
                                            .Select((KeyValuePair<FamilyInstance, TagRecord> entry) => new KeyValuePair<FamilyInstance, TagRecord>?(entry))
                                            .FirstOrDefault();
                                        if (!source.HasValue)
                                        {
                                            continue;
                                        }
                                        FamilyInstance copy = CopyInstance(doc, source.Value.Key, source.Value.Value, block, ResolveSymbol(doc, placement), link.Transform);
                                        if (copy == null)
                                        {
                                            continue;
                                        }
                                        StoreBlockState(copy, block, link.FilePath, true);
                                        added.Add(block.Label);
                                        count++;
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    // The group is saved only after a calibration or when new handles must join
                    // its labels.
                    if (calibrated || added.Count > 0)
                    {
                        SaveGroup(doc, link.FilePath, group);
                    }
                    QUANOVIO.TxCheck.CommitOrThrow(transaction);
                }
            }
            finally
            {
                RevitUpdater.trackDrift = false;
            }
            WriteDriftLogs(drift);
            return count;
        }

        /// <summary>
        /// For each tag of another link on an instance that just changed, recomputes the block
        /// position that link should now show. Tags for skipPath are skipped. Links whose server is
        /// not connected are logged and skipped, with a change notification only when skipPath is
        /// null. Changes over 0.5 mm or 0.05° are collected per link path and the tag is rewritten
        /// to the new state.
        /// </summary>
        internal static void CollectDrift(Document doc, FamilyInstance instance, string skipPath, BlockLinkMap map, Dictionary<string, JArray> drift)
        {
            if (!(instance.Location is LocationPoint location))
            {
                return;
            }
            // The caller's scale is saved here and put back in finally whatever happens in the
            // loop.
            double savedMmPerUnit = mmPerUnit;
            try
            {
            foreach (TagRecord tag in TagStorage.GetTags(instance))
            {
                if (skipPath != null && NamesMatch(tag.Name, skipPath))
                {
                    continue;
                }
                if (!RevitServer.Connected(tag.Name))
                {
                    FileLog.A(Resources.Strings.CKw() + tag.Id + Resources.Strings.CKc() + instance.Id + Resources.Strings.oZ() + tag.Name + Resources.Strings.CKX());
                    if (skipPath == null)
                    {
                        RevitServer.NotifyChanged();
                    }
                    continue;
                }
                LinkedFileInfo otherLink = FindLinkCandidate(doc, tag.Name);
                // Units are loaded per tag, so each tag is measured with its own link's scale.
                if (otherLink != null)
                {
                    // From here on, MM and MmToCadUnits use the other link's units until this
                    // method restores the caller's scale.
                    LoadCadUnits(doc, otherLink.TypeId);
                }
                if (otherLink == null)
                {
                    FileLog.A(Resources.Strings.CKw() + tag.Id + Resources.Strings.CKc() + instance.Id + Resources.Strings.CKx() + tag.Name + Resources.Strings.CKY());
                    continue;
                }
                bool sideView = IsSideView(otherLink.Transform);
                // The placement comes from the other link's group under the tag's block name; zero
                // offsets when none.
                PlacedBlock placement = BlockLinkStorage.GetGroup(map, tag.Name)?.FindPlacement(tag.Description) ?? new PlacedBlock();
                ComputeFromState(instance, tag, placement, otherLink.Transform, sideView, out var x, out var y, out var angle);
                // 0.5 mm is converted with the other link's scale; 0.0008726646259971648 rad is
                // 0.05°.
                bool moved = Math.Abs(x - tag.OffsetX) > MmToCadUnits(0.5) || Math.Abs(y - tag.OffsetY) > MmToCadUnits(0.5);
                bool rotated = !sideView && AngleDifference(angle, tag.Height) > 0.0008726646259971648;
                FileLog.A(Resources.Strings.CKw() + tag.Id + Resources.Strings.CKc() + instance.Id + Resources.Strings.CKy() + FileLog.A(tag.OffsetX) + Resources.Strings.T() + FileLog.A(tag.OffsetY) + Resources.Strings.CKZ() + FileLog.A(x) + Resources.Strings.T() + FileLog.A(y) + Resources.Strings.CKz() + moved + Resources.Strings.CkA() + rotated);
                if (!moved && !rotated)
                {
                    continue;
                }
                // Entries are grouped by the tag's link path so WriteDriftLogs sends one message
                // per drawing.
                if (!drift.TryGetValue(tag.Name, out var entries))
                {
                    drift[tag.Name] = (entries = new JArray());
                }
                entries.Add(new JObject
                {
                    [Resources.Strings.CKr()] = tag.Id,
                    [Resources.Strings.PU()] = x,
                    [Resources.Strings.Pu()] = y,
                    [Resources.Strings.BcT()] = angle
                });
                // Rewriting the tag makes the new position the baseline, so the same move is not
                // reported again.
                TagRecord updatedTag = tag.Copy();
                updatedTag.OffsetX = x;
                updatedTag.OffsetY = y;
                updatedTag.Height = angle;
                updatedTag.IsLeader = sideView;
                updatedTag.Angle = location.Point.X;
                updatedTag.LeaderX = location.Point.Y;
                updatedTag.LeaderY = location.Point.Z;
                updatedTag.Scale = GetInstanceAngle(instance);
                TagStorage.AddTag(instance, updatedTag);
            }
            }
            finally
            {
                mmPerUnit = savedMmPerUnit;
            }
        }

        /// <summary>
        /// Sends each non-empty list through RevitServer.Selection under its link path, in the same
        /// message shape PersistRevisions uses for moved blocks.
        /// </summary>
        internal static void WriteDriftLogs(Dictionary<string, JArray> drift)
        {
            foreach (KeyValuePair<string, JArray> entry in drift)
            {
                if (entry.Value.Count > 0)
                {
                    RevitServer.Selection(entry.Key, new JObject
                    {
                        [Resources.Strings.Bcn()] = Resources.Strings.CKS(),
                        [Resources.Strings.CKs()] = entry.Key,
                        [Resources.Strings.MX()] = entry.Value
                    });
                }
            }
        }

        /// <summary>
        /// Absolute move used when the tag has no stored position: assigns the symbol if given
        /// (activating it first), computes the target with ComputeBlockPoint and moves the instance
        /// there.
        /// </summary>
        private static void MoveToBlock(Document doc, FamilyInstance instance, RowSnapshot block, PlacedBlock placement, Transform transform, bool sideView, FamilySymbol symbol)
        {
            if (symbol != null)
            {
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                    doc.Regenerate();
                }
                instance.Symbol = symbol;
            }
            ComputeBlockPoint(block.OriginX, block.OriginY, block.Width, placement, transform, out var target, out var rotation);
            LocationPoint location = instance.Location as LocationPoint;
            if (location == null)
            {
                return;
            }
            XYZ point = location.Point;
            // Side views move only along the link's X and Y basis, which keeps the instance's
            // depth off the link plane, and never rotate.
            if (sideView)
            {
                XYZ delta = target - point;
                XYZ inPlane = transform.BasisX * delta.DotProduct(transform.BasisX) + transform.BasisY * delta.DotProduct(transform.BasisY);
                if (inPlane.GetLength() > 1E-06)
                {
                    ElementTransformUtils.MoveElement(doc, instance.Id, inPlane);
                }
                return;
            }
            // Plan moves keep the instance's Z and then rotate about a vertical axis through its
            // new location by the remaining angle.
            if (Math.Abs(target.X - point.X) > 1E-06 || Math.Abs(target.Y - point.Y) > 1E-06)
            {
                ElementTransformUtils.MoveElement(doc, instance.Id, new XYZ(target.X - point.X, target.Y - point.Y, 0d));
            }
            if (AngleDifference(rotation, GetInstanceAngle(instance)) > 1E-06)
            {
                XYZ pivot = (instance.Location as LocationPoint).Point;
                ElementTransformUtils.RotateElement(doc, instance.Id, Autodesk.Revit.DB.Line.CreateBound(pivot, pivot + XYZ.BasisZ), rotation - GetInstanceAngle(instance));
            }
        }

        /// <summary>
        /// Relative move used when the tag has a stored position: the target is the stored model
        /// point plus the drawing change since the tag was written, converted to feet and mapped by
        /// the link. A manual offset made after the tag was stored is therefore undone. With
        /// identity transform, mmPerUnit 1 and a block moved 304.8 units along X, an instance
        /// stored at (10,0,0) ft goes to (11,0,0).
        /// </summary>
        private static void MoveByDelta(Document doc, FamilyInstance instance, TagRecord tag, RowSnapshot block, PlacedBlock placement, Transform transform, bool sideView, FamilySymbol symbol)
        {
            if (!HasStoredLocation(tag))
            {
                MoveToBlock(doc, instance, block, placement, transform, sideView, symbol);
                return;
            }
            SwapSymbol(doc, instance, symbol);
            LocationPoint location = instance.Location as LocationPoint;
            if (location == null)
            {
                return;
            }
            XYZ point = location.Point;
            XYZ delta = new XYZ(tag.Angle, tag.LeaderX, tag.LeaderY) + transform.OfVector(new XYZ((block.OriginX - tag.OffsetX) / MM, (block.OriginY - tag.OffsetY) / MM, 0d)) - point;
            // Side views keep only the in-plane part of the move; plan drops Z so the instance
            // stays at its height.
            XYZ move = (sideView ? (transform.BasisX * delta.DotProduct(transform.BasisX) + transform.BasisY * delta.DotProduct(transform.BasisY)) : new XYZ(delta.X, delta.Y, 0d));
            if (move.GetLength() > 1E-06)
            {
                ElementTransformUtils.MoveElement(doc, instance.Id, move);
            }
            if (sideView)
            {
                return;
            }
            // The new rotation is the stored instance angle plus the block's rotation change since
            // the tag was written.
            double targetAngle = NormalizeAngle(tag.Scale + block.Width - tag.Height);
            if (AngleDifference(targetAngle, GetInstanceAngle(instance)) > 1E-06)
            {
                XYZ pivot = (instance.Location as LocationPoint).Point;
                ElementTransformUtils.RotateElement(doc, instance.Id, Autodesk.Revit.DB.Line.CreateBound(pivot, pivot + XYZ.BasisZ), targetAngle - GetInstanceAngle(instance));
            }
        }

        /// <summary>
        /// Copies a source instance so the copy stands to the new block as the source stands to its
        /// stored block: the drawing delta between the blocks is added to the source's stored model
        /// point, and only the part of the move in the link plane is kept. Returns null when the
        /// source is not point-based or no copy of its family is found.
        /// </summary>
        private static FamilyInstance CopyInstance(Document doc, FamilyInstance source, TagRecord tag, RowSnapshot block, FamilySymbol symbol, Transform transform)
        {
            if (!(source.Location is LocationPoint location))
            {
                return null;
            }
            XYZ delta = (HasStoredLocation(tag) ? new XYZ(tag.Angle, tag.LeaderX, tag.LeaderY) : location.Point) + transform.OfVector(new XYZ((block.OriginX - tag.OffsetX) / MM, (block.OriginY - tag.OffsetY) / MM, 0.0)) - location.Point;
            XYZ move = transform.BasisX * delta.DotProduct(transform.BasisX) + transform.BasisY * delta.DotProduct(transform.BasisY);
            // The copy picked is the first new element of the source's family.
            FamilyInstance copy = ElementTransformUtils.CopyElement(doc, source.Id, move)
                .Select((ElementId id) => doc.GetElement(id))
                .OfType<FamilyInstance>()
                .FirstOrDefault((FamilyInstance fi) => fi.Symbol?.Family?.Id == source.Symbol?.Family?.Id);
            if (copy == null)
            {
                return null;
            }
            // The copy's tags are cleared so the caller's StoreBlockState writes the only link
            // record on it.
            TagStorage.ClearTags(copy);
            SwapSymbol(doc, copy, symbol);
            return copy;
        }

        /// <summary>
        /// No-op for a null symbol or the current one; an inactive symbol is activated and the
        /// document regenerated before assignment.
        /// </summary>
        private static void SwapSymbol(Document doc, FamilyInstance instance, FamilySymbol symbol)
        {
            if (symbol != null && instance.Symbol.Id != symbol.Id)
            {
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                    doc.Regenerate();
                }
                instance.Symbol = symbol;
            }
        }

        /// <summary>
        /// Creates an instance for a block at the level's elevation, with X and Y from
        /// ComputeBlockPoint. Structural columns and foundations get their structural type and all
        /// other categories are non-structural. The rotation is applied afterwards about a vertical
        /// axis through the insertion point.
        /// </summary>
        private static FamilyInstance PlaceInstance(Document doc, RowSnapshot block, PlacedBlock placement, FamilySymbol symbol, Level level, Transform transform)
        {
            if (!symbol.IsActive)
            {
                symbol.Activate();
                doc.Regenerate();
            }
            ComputeBlockPoint(block.OriginX, block.OriginY, block.Width, placement, transform, out var point, out var rotation);
            point = new XYZ(point.X, point.Y, level.Elevation);
            Autodesk.Revit.DB.Structure.StructuralType structuralType = Autodesk.Revit.DB.Structure.StructuralType.NonStructural;
            ElementId categoryId = symbol.Category?.Id;
            if (categoryId != null)
            {
                if (categoryId == new ElementId(BuiltInCategory.OST_StructuralColumns))
                {
                    structuralType = Autodesk.Revit.DB.Structure.StructuralType.Column;
                }
                else if (categoryId == new ElementId(BuiltInCategory.OST_StructuralFoundation))
                {
                    structuralType = Autodesk.Revit.DB.Structure.StructuralType.Footing;
                }
            }
            FamilyInstance instance = doc.Create.NewFamilyInstance(point, symbol, level, structuralType);
            if (Math.Abs(rotation) > 1E-09)
            {
                ElementTransformUtils.RotateElement(doc, instance.Id, Autodesk.Revit.DB.Line.CreateBound(point, point + XYZ.BasisZ), rotation);
            }
            return instance;
        }

        /// <summary>
        /// Writes the sync baseline for this link: the block's handle, name, drawing position,
        /// normalised angle and mirror flag, plus the instance's current model point, rotation and
        /// type unique id. ComputeFromState, MoveByDelta and HasDrifted all measure from these
        /// values. Without a location point the model position is stored as zeros, which
        /// HasStoredLocation reads as no stored position.
        /// </summary>
        internal static void StoreBlockState(FamilyInstance instance, RowSnapshot block, string path, bool sideView)
        {
            LocationPoint location = instance.Location as LocationPoint;
            TagStorage.AddTag(instance, new TagRecord
            {
                Name = path,
                Id = block.Label,
                Description = block.Code,
                OffsetX = block.OriginX,
                OffsetY = block.OriginY,
                Height = NormalizeAngle(block.Width),
                IsVisible = block.IsFixed,
                IsLeader = sideView,
                Angle = (location?.Point.X ?? 0.0),
                LeaderX = (location?.Point.Y ?? 0.0),
                LeaderY = (location?.Point.Z ?? 0.0),
                Scale = GetInstanceAngle(instance),
                Text = instance.Symbol?.UniqueId
            });
        }

        /// <summary>
        /// Compares the instance with the model position stored in its tag, in millimetres (feet
        /// times 304.8). Side-view tags use the 3D distance over 1 mm; plan tags use the XY
        /// distance over 1 mm or a rotation change over 0.1°. Non-point instances and failures
        /// count as not drifted.
        /// </summary>
        internal static bool HasDrifted(FamilyInstance instance, TagRecord tag)
        {
            try
            {
                if (!(instance.Location is LocationPoint location))
                {
                    return false;
                }
                double dx = (location.Point.X - tag.Angle) * 304.8;
                double dy = (location.Point.Y - tag.LeaderX) * 304.8;
                double dz = (location.Point.Z - tag.LeaderY) * 304.8;
                if (tag.IsLeader)
                {
                    return Math.Sqrt(dx * dx + dy * dy + dz * dz) > 1.0;
                }
                return Math.Sqrt(dx * dx + dy * dy) > 1.0 || AngleDifference(GetInstanceAngle(instance), tag.Scale) > 0.0017453292519943296;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Name of the instance's level, or fallback text from resources when it has none or
        /// reading fails.
        /// </summary>
        private static string GetLevelName(Document doc, FamilyInstance instance)
        {
            try
            {
                return doc.GetElement(instance.LevelId)?.Name ?? Resources.Strings.p();
            }
            catch
            {
                return Resources.Strings.p();
            }
        }

        /// <summary>
        /// Snapshot of model-category, point-based instances not in the excluded set, with centres
        /// in drawing units in the link frame and depths (link-frame Z) in feet. Centres are scaled
        /// by MM when the index is built, so the link's scale must already be loaded.
        /// </summary>
        private class SpatialIndex
        {
            private readonly List<Tuple<double, double, FamilyInstance>> entries = new List<Tuple<double, double, FamilyInstance>>();

            /// <summary>
            /// Kept parallel to entries: index i holds the depth of entries[i].
            /// </summary>
            private readonly List<double> elevations = new List<double>();

            internal SpatialIndex(Document doc, Transform transform, IEnumerable<ElementId> excluded)
            {
                Transform inverse = transform.Inverse;
                HashSet<ElementId> skip = new HashSet<ElementId>(excluded);
                foreach (FamilyInstance instance in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)))
                {
                    try
                    {
                        if (skip.Contains(instance.Id) || instance.Symbol?.Category == null || instance.Symbol.Category.CategoryType != CategoryType.Model)
                        {
                            continue;
                        }
                        if (!(instance.Location is LocationPoint))
                        {
                            continue;
                        }
                        if (TryGetInstanceCenter(instance, inverse, out var x, out var y))
                        {
                            entries.Add(Tuple.Create(x, y, instance));
                            elevations.Add(inverse.OfPoint((instance.Location as LocationPoint).Point).Z);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Returns the closest instance that TryGetBlockDistance accepts for the block, or
            /// null. With an elevation, entries more than 0.984 ft (300 mm) away from it in
            /// link-frame depth are skipped.
            /// </summary>
            internal FamilyInstance FindNearest(RowSnapshot block, double? elevation = null)
            {
                FamilyInstance best = null;
                double bestDistance = double.MaxValue;
                for (int i = 0; i < entries.Count; i++)
                {
                    Tuple<double, double, FamilyInstance> entry = entries[i];
                    if (elevation.HasValue && Math.Abs(elevations[i] - elevation.Value) > 0.9842519685039369)
                    {
                        continue;
                    }
                    if (TryGetBlockDistance(block, entry.Item1, entry.Item2, out var distance) && distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = entry.Item3;
                    }
                }
                return best;
            }
        }

        /// <summary>
        /// Deletes every warning so none stops or prompts during ApplyBlockChanges; failures of
        /// other severities are left to Revit's normal processing.
        /// </summary>
        private class FailureSuppressor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                // The messages are copied to a list first because warnings are deleted while
                // looping.
                foreach (FailureMessageAccessor message in failuresAccessor.GetFailureMessages().ToList())
                {
                    if (message.GetSeverity() == FailureSeverity.Warning)
                    {
                        failuresAccessor.DeleteWarning(message);
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
