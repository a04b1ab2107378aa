/*
 * Nested helpers of TypeMakerHandler walk ACadSharp drawing entities, flatten block inserts
 * through 2D affine transforms, and collect geometry and text into CadSegment lists for later type
 * planning. EntityScanner.WalkEntity does most of the work. It resolves each entity's effective
 * color and hands block children back through EntityCallback with a combined transform. It reports
 * line edges through SegmentCallback and adds target-colored outlines, circles, dimension sizes
 * and text tokens to PlanItems. The other small classes hold captured state for LINQ lambdas:
 * bounding-box and category filters, Revit document lookups, and nearest-match selection by Area
 * offset. DelegateCache holds reusable selector methods; several differ only by name and return
 * the same member or coordinate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using App.Geometry;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;
using RevitBridge;
using Document = Autodesk.Revit.DB.Document;
using ElementId = Autodesk.Revit.DB.ElementId;
using Family = Autodesk.Revit.DB.Family;
using FamilySymbol = Autodesk.Revit.DB.FamilySymbol;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace QUANOVIO.AutoStructure
{
    public partial class TypeMakerHandler : Autodesk.Revit.UI.IExternalEventHandler
    {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// This selector and the four after it all return Height, so any of them gives the same
            /// ordering or value for a CadSegment.
            /// </summary>
            internal double GetItemBValue(CadSegment z) => z.Height;

            internal double GetItemBOrder(CadSegment z) => z.Height;

            internal double GetItemBSnapshot(CadSegment z) => z.Height;

            internal double GetItemBCached(CadSegment z) => z.Height;

            internal double GetItemBExtent(CadSegment z) => z.Height;

            internal string FormatLabelKey(LabelSource z)
            {
                // Joins seven fields with the separator from Resources.Strings.gS(), so two
                // sources with equal fields give equal keys. The interpolation formats the numbers
                // with the current culture, so the same values can give different keys under
                // different cultures.
                return $"{z.Width}{Resources.Strings.gS()}{z.Thickness}{Resources.Strings.gS()}{z.MinValue}{Resources.Strings.gS()}{z.MaxValue}{Resources.Strings.gS()}{z.Depth}{Resources.Strings.gS()}{z.Length}{Resources.Strings.gS()}{z.IsActive}";
            }

            internal double GetDistanceValue(BoundsRecord z) => z.Length;

            internal double Identity(double z) => z;

            /// <summary>
            /// Returns [minX, minY, maxX, maxY] over every point in the list. Each selector is
            /// stored in its field on first use and reused afterwards. Enumerable.Min and Max throw
            /// InvalidOperationException on an empty list, so callers must pass at least one point.
            /// Example: points {1,5}, {4,2} give [1, 2, 4, 5].
            /// </summary>
            internal double[] GetBoundingBox(List<double[]> z)
            {
                return new[]
                {
                    z.Min(MinXSelector ?? (MinXSelector = Instance.FirstCoordinateX)),
                    z.Min(MinYSelector ?? (MinYSelector = Instance.FirstCoordinateY)),
                    z.Max(MaxXSelector ?? (MaxXSelector = Instance.FirstCoordinateXAlt)),
                    z.Max(MaxYSelector ?? (MaxYSelector = Instance.FirstCoordinateYAlt)),
                };
            }

            /// <summary>
            /// These coordinate selectors read index 0 as X and index 1 as Y, so every point array
            /// must hold at least two values.
            /// </summary>
            internal double FirstCoordinateX(double[] z) => z[0];

            internal double FirstCoordinateY(double[] z) => z[1];

            internal double FirstCoordinateXAlt(double[] z) => z[0];

            internal double FirstCoordinateYAlt(double[] z) => z[1];

            /// <summary>
            /// Copies the group's elements into a new list rather than counting them; the
            /// string-keyed overload below returns a count.
            /// </summary>
            internal List<int> CountGroupItems(IGrouping<int, int> z) => z.ToList();

            internal double SecondCoordinateY(double[] z) => z[1];

            internal double RangeStartX(double[] z) => z[0];

            internal double RangeStartXSource(double[] z) => z[0];

            internal double RangeStartXTarget(double[] z) => z[0];

            internal double RangeStartXAlt(double[] z) => z[0];

            internal double RangeEndY(double[] z) => z[1];

            internal double RangeEndYAlt(double[] z) => z[1];

            internal double RangeStartXSecond(double[] z) => z[0];

            internal double RangeStartXThird(double[] z) => z[0];

            internal double RangeEndYSecond(double[] z) => z[1];

            internal double RangeEndYThird(double[] z) => z[1];

            /// <summary>
            /// Builds a new two-element array with the coordinates swapped, e.g. {3, 5} becomes {5,
            /// 3}; any elements past index 1 are dropped.
            /// </summary>
            internal double[] SwapXY(double[] z) => new[] { z[1], z[0] };

            internal double PairFirstX(double[] z) => z[0];

            internal double PairFirstXAlt(double[] z) => z[0];

            internal double PairSecondY(double[] z) => z[1];

            internal double PairSecondYAlt(double[] z) => z[1];

            internal double PairFirstXOther(double[] z) => z[0];

            internal double PairFirstXLast(double[] z) => z[0];

            internal double Echo(double z) => z;

            internal double PairFirstXExtra(double[] z) => z[0];

            internal double PairSecondYExtra(double[] z) => z[1];

            /// <summary>
            /// Pairs the label with the results of CleanLabel and ParseDepth applied to the same
            /// Text, so both derived values come from one reading of the string.
            /// </summary>
            internal Node<LabelInfo, string, double?> CreateTextEntry(LabelInfo z)
            {
                return new Node<LabelInfo, string, double?>(z, CleanLabel(z.Text), ParseDepth(z.Text));
            }

            /// <summary>
            /// False when the cleaned label is null or empty. This lets callers drop entries whose
            /// text held nothing usable after cleaning.
            /// </summary>
            internal bool HasLabel(Node<LabelInfo, string, double?> z) => !string.IsNullOrEmpty(z.Label);

            internal double GetEntryDistance(Leg<BoundsRecord, double> z) => z.Dist;

            internal BoundsRecord GetEntryItem(Leg<BoundsRecord, double> z) => z.Start;

            /// <summary>
            /// Both vertex converters keep only X and Y, so any elevation is discarded before 2D
            /// processing.
            /// </summary>
            internal double[] LwVertexToPoint(LwPolyline.Vertex z) => new[] { z.Location.X, z.Location.Y };

            internal double[] Vertex2DToPoint(Vertex2D z) => new[] { z.Location.X, z.Location.Y };

            /// <summary>
            /// Expects a pair of points [[x0, y0], [x1, y1]] and returns the straight distance
            /// between them.
            /// </summary>
            internal double SegmentLength(double[][] z) => Distance(z[0][0], z[0][1], z[1][0], z[1][1]);

            internal string TrimText(string z) => z.Trim();

            /// <summary>
            /// Expects a non-null string, so it belongs after TrimText in a chain; whitespace-only
            /// text becomes empty after trimming and is then rejected.
            /// </summary>
            internal bool IsNonEmpty(string z) => z.Length > 0;

            internal bool IsCandidateExisting(TypeCandidate z) => z.Exists;

            /// <summary>
            /// The Action text is chosen by precedence. An existing FamilyElement wins over a
            /// WallElement, and the third pair applies when neither is set. Each branch passes two
            /// resource strings to Lang.T.
            /// </summary>
            internal TypePlanRow CreatePlanRow(PlanItem z)
            {
                return new TypePlanRow
                {
                    Name = z.Label,
                    Size = z.Candidate.SizeText,
                    Count = z.Candidate.Count,
                    Action = z.FamilyElement != null
                        ? Lang.T(Resources.Strings.cMS(), Resources.Strings.cMs())
                        : z.WallElement != null
                            ? Lang.T(Resources.Strings.aiH(), Resources.Strings.aih())
                            : Lang.T(Resources.Strings.cMr(), Resources.Strings.bYJ()),
                };
            }

            internal Note<string, string> SplitLabelKey(string z)
            {
                int cut = z.IndexOf('\u0001');
                return new Note<string, string>(
                    cut < 0 ? z : z.Substring(0, cut),
                    cut < 0 ? Resources.Strings.p() : z.Substring(cut + 1));
            }

            internal string GetWhyLine(Note<string, string> z)
            {
                // Keeps only the first line of the reason, trimmed and with trailing periods
                // removed. For example, "Too small.\r\nmore" gives "Too small", because Trim also
                // strips the leftover \r. A null reason is replaced by Resources.Strings.p()
                // first.
                return (z.Reason ?? Resources.Strings.p()).Split('\n', StringSplitOptions.None)[0].Trim().TrimEnd('.');
            }

            /// <summary>
            /// Returns the number of notes in each group, unlike the int-keyed overload above,
            /// which returns the items.
            /// </summary>
            internal int CountGroupItems(IGrouping<string, Note<string, string>> z) => z.Count();

            internal string GetFieldName(Note<string, string> z) => z.Name;
        }

        /// <summary>
        /// Holds the category id captured for a family filter lambda.
        /// </summary>
        private sealed class FamilyCategoryFilter
        {
            public long ElementCategoryId;

            /// <summary>
            /// Compares the family's category id, read through ElementIdHelper.GetValue, with the
            /// stored long. Any exception while reading counts as a mismatch, so such families are
            /// left out instead of stopping the query.
            /// </summary>
            internal bool MatchesFamilyCategory(Family z)
            {
                try
                {
                    return ElementIdHelper.GetValue(z.FamilyCategoryId) == ElementCategoryId;
                }
                catch
                {
                    return false;
                }
            }
        }

        private sealed class DocumentContext
        {
            public Document DocumentContext2;

            /// <summary>
            /// The as-cast yields null when the element is missing or is not a FamilySymbol, so
            /// callers must handle null.
            /// </summary>
            internal FamilySymbol FindFamilySymbol(ElementId z)
            {
                return DocumentContext2.GetElement(z) as FamilySymbol;
            }
        }

        private sealed class DocumentHolder
        {
            public Document ElementDocument;

            /// <summary>
            /// The null-conditional gives a null name when the id resolves to no element, instead
            /// of throwing.
            /// </summary>
            internal string GetElementName(ElementId z)
            {
                return ElementDocument.GetElement(z)?.Name;
            }
        }

        private sealed class CandidateSet
        {
            public List<PolylineData> CandidateEntries;

            /// <summary>
            /// Widens a selection of shapes. It computes the bounding box of every point in z, then
            /// appends each candidate whose points all lie strictly inside that box. If there are
            /// no candidates or z is empty, the same list instance comes back unchanged. Otherwise
            /// a new list is built and z itself is not modified. Example: z spanning x 0..100 and y
            /// 0..50 picks up a candidate at x 10..20 and y 5..10, but not one touching x = 100.
            /// </summary>
            internal List<PolylineData> AppendContainedEntries(List<PolylineData> z)
            {
                var bounds = new BoundsFilter();
                if (CandidateEntries == null || z.Count == 0)
                {
                    return z;
                }

                // All points of all shapes are pooled so the box covers the whole group, not each
                // shape separately.
                List<XYZ> points = z.SelectMany(shape => DelegateCache.Instance.ShapePointList(shape)).ToList();
                bounds.MinX = points.Min(p => DelegateCache.Instance.PointX(p));
                bounds.MaxX = points.Max(p => DelegateCache.Instance.PointXValue(p));
                bounds.MinY = points.Min(p => DelegateCache.Instance.PointY(p));
                bounds.MaxY = points.Max(p => DelegateCache.Instance.PointYValue(p));

                var result = new List<PolylineData>(z);
                result.AddRange(CandidateEntries.Where(shape => bounds.AllPointsInside(shape)));
                return result;
            }
        }

        private sealed class BoundsFilter
        {
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
            /// <summary>
            /// Lazily cached so repeated AllPointsInside calls reuse one delegate bound to this
            /// box.
            /// </summary>
            public Func<XYZ, bool> InsidePointTest;

            internal bool AllPointsInside(PolylineData z)
            {
                // All returns true for a shape with no points, so an empty shape counts as
                // contained.
                return z.Points.All(InsidePointTest ?? (InsidePointTest = IsPointInside));
            }

            internal bool IsPointInside(XYZ z)
            {
                // Strict comparisons place points on the box edge outside. For a box 0..10, x = 10
                // fails.
                return z.X > MinX && z.X < MaxX && z.Y > MinY && z.Y < MaxY;
            }
        }

        private sealed class LineSideFilter
        {
            /// <summary>
            /// SamplePoints is the outline passed to DistanceToOutline; Threshold is the distance a
            /// point must exceed.
            /// </summary>
            public List<double[]> SamplePoints;
            public double Threshold;
            public double CosAngle;
            public double SinAngle;
            public Func<double[], bool> HasPointAboveThreshold;

            /// <summary>
            /// True as soon as one point lies farther than Threshold from the outline; an empty
            /// list gives false.
            /// </summary>
            internal bool AnyPointAbove(List<double[]> z)
            {
                return z.Any(HasPointAboveThreshold ?? (HasPointAboveThreshold = ExceedsThreshold));
            }

            internal bool ExceedsThreshold(double[] z)
            {
                return DistanceToOutline(z, SamplePoints) > Threshold;
            }

            /// <summary>
            /// The four rotate selectors apply the inverse of the rotation given by CosAngle and
            /// SinAngle. For a 90° angle (cos 0, sin 1), the point (1, 0) maps to (0, -1).
            /// </summary>
            internal double RotateX(double[] z) => z[0] * CosAngle + z[1] * SinAngle;

            internal double RotateXAlt(double[] z) => z[0] * CosAngle + z[1] * SinAngle;

            internal double RotateY(double[] z) => -z[0] * SinAngle + z[1] * CosAngle;

            internal double RotateYAlt(double[] z) => -z[0] * SinAngle + z[1] * CosAngle;
        }

        private sealed class EntityScanner
        {
            /// <summary>
            /// Each entry is [y, minX, maxX] for one nearly horizontal segment, filled by
            /// AddSegmentIfVertical.
            /// </summary>
            public List<double[]> Segments;
            public int EntityCounter;
            /// <summary>
            /// Counts of visited entities per resolved color index, including inserts.
            /// </summary>
            public Dictionary<short, int> LayerColorCounts;
            /// <summary>
            /// WalkEntity calls this for block children instead of calling itself, so the caller
            /// chooses how recursion proceeds and must set it before walking any insert.
            /// </summary>
            public Action<Entity, short, Affine2D, int> EntityCallback;
            /// <summary>
            /// When true, entities in TargetColor or AltColor count as outline geometry. AltColor
            /// below zero disables the second color.
            /// </summary>
            public bool HasTargetFilter;
            public short TargetColor;
            public short AltColor;
            public List<CadSegment> PlanItems;
            public Action<double[], double[]> SegmentCallback;
            /// <summary>
            /// ByBlockColor and ByLayerColor are used here only as label color indices compared
            /// with the resolved color; ByLayerColor below zero disables its branch.
            /// </summary>
            public short ByBlockColor;
            public short ByLayerColor;
            public int DimensionCounter;
            /// <summary>
            /// Multiplies numbers parsed from dimensions, converting drawing units to the sizes
            /// checked later.
            /// </summary>
            public double ScaleFactor;
            /// <summary>
            /// Falls back to AddPolylineCenterItem on first use when the caller leaves it null.
            /// </summary>
            public Action<List<double[]>> PolylineCallback;

            /// <summary>
            /// Keeps a segment when its rise is at most 0.2% of its length, that is, nearly
            /// horizontal. From (0, 0) to (1000, 1.5), the length is about 1000 and 1.5 ≤ 2, so
            /// [0.75, 0, 1000] is stored. Zero-length segments are ignored.
            /// </summary>
            internal void AddSegmentIfVertical(double[] z, double[] aa)
            {
                double dx = aa[0] - z[0];
                double dy = aa[1] - z[1];
                double length = Math.Sqrt(dx * dx + dy * dy);
                if (length > 1e-09 && Math.Abs(dy) <= length * 0.002)
                {
                    Segments.Add(new[] { (z[1] + aa[1]) / 2d, Math.Min(z[0], aa[0]), Math.Max(z[0], aa[0]) });
                }
            }

            internal void WalkEntity(Entity z, short parentColor, Affine2D transform, int depth)
            {
                var mapper = new VertexMapper { Transform = transform };
                // Recursion stops past depth 8, so at most nine nesting levels of blocks are read.
                // Hidden entities are skipped before being counted.
                if (z == null || depth > 8 || CadLayers.Hidden(z, depth > 0))
                {
                    return;
                }

                EntityCounter++;
                // The fallback 7 is kept if reading the color throws.
                short color = 7;
                try
                {
                    color = z.Color.Index;
                    // ByLayer takes the layer's color, and ByBlock inherits parentColor from the
                    // enclosing insert.
                    if (z.Color.IsByLayer && z.Layer != null)
                    {
                        color = z.Layer.Color.Index;
                    }
                    else if (z.Color.IsByBlock)
                    {
                        color = parentColor;
                    }
                }
                catch
                {
                }

                LayerColorCounts[color] = LayerColorCounts.TryGetValue(color, out int seen) ? seen + 1 : 1;

                // An insert contributes only its children. The local transform rotates and scales
                // block coordinates and shifts them so the block base point lands on the insert
                // point. With base (10, 0), insert point (100, 50), no rotation and unit scale,
                // the offset is (90, 50), so (10, 0) maps to (100, 50).
                if (z is Insert insert)
                {
                    var local = new Affine2D();
                    try
                    {
                        double insertRotation = insert.Rotation;
                        // A zero scale is treated as 1 so the block does not collapse to a line or
                        // a point.
                        double scaleX = insert.XScale == 0d ? 1d : insert.XScale;
                        double scaleY = insert.YScale == 0d ? 1d : insert.YScale;
                        double baseX = 0d;
                        double baseY = 0d;
                        // A missing base point leaves the base at the origin.
                        try
                        {
                            var basePoint = insert.Block.BlockEntity.BasePoint;
                            baseX = basePoint.X;
                            baseY = basePoint.Y;
                        }
                        catch
                        {
                        }

                        double cos = Math.Cos(insertRotation);
                        double sin = Math.Sin(insertRotation);
                        local.m11 = cos * scaleX;
                        local.m12 = -sin * scaleY;
                        local.m21 = sin * scaleX;
                        local.m22 = cos * scaleY;
                        local.offsetX = insert.InsertPoint.X - (local.m11 * baseX + local.m12 * baseY);
                        local.offsetY = insert.InsertPoint.Y - (local.m21 * baseX + local.m22 * baseY);
                    }
                    catch
                    {
                    }

                    // Combines the parent transform with the insert's own, so nested blocks
                    // accumulate every level's placement.
                    Affine2D combined = mapper.Transform.Multiply(local);
                    try
                    {
                        foreach (Entity child in insert.Block.Entities)
                        {
                            // Children get the insert's resolved color as parentColor, which is
                            // what ByBlock children inherit.
                            EntityCallback(child, color, combined, depth + 1);
                        }
                    }
                    catch
                    {
                    }
                    return;
                }

                // && binds tighter than ||, so AltColor is only compared when it is zero or more.
                bool isTarget = HasTargetFilter && (color == TargetColor || AltColor >= 0 && color == AltColor);
                Action<List<double[]>> addPolyline = PolylineCallback ?? (PolylineCallback = AddPolylineCenterItem);

                // Every line is reported to SegmentCallback whatever its color; only
                // target-colored lines also become a two-point polyline item.
                if (z is Line line)
                {
                    double[] start = mapper.Transform.TransformPoint(line.StartPoint.X, line.StartPoint.Y);
                    double[] end = mapper.Transform.TransformPoint(line.EndPoint.X, line.EndPoint.Y);
                    SegmentCallback(start, end);
                    if (isTarget)
                    {
                        addPolyline(new List<double[]> { start, end });
                    }
                    return;
                }

                if (z is LwPolyline polyline)
                {
                    List<double[]> points = polyline.Vertices.Select(v => mapper.TransformVertex(v)).ToList();
                    for (int n = 0; n + 1 < points.Count; n++)
                    {
                        SegmentCallback(points[n], points[n + 1]);
                    }
                    // The closing edge is only added with more than two points, so a closed
                    // two-point polyline gets just one edge.
                    if (polyline.IsClosed && points.Count > 2)
                    {
                        SegmentCallback(points[points.Count - 1], points[0]);
                    }
                    if (isTarget)
                    {
                        // A closed two-vertex polyline whose vertices pass HasUnitBulge is read as
                        // a circle whose diameter joins the two points. Points (0, 0) and (200, 0)
                        // give center (100, 0) and radius 100. Area and Perimeter carry the center
                        // and Origin holds [x, y, r].
                        if (polyline.IsClosed && points.Count == 2
                            && polyline.Vertices.All(v => DelegateCache.Instance.HasUnitBulge(v)))
                        {
                            double radius = Distance(points[0][0], points[0][1], points[1][0], points[1][1]) / 2d;
                            double centerX = (points[0][0] + points[1][0]) / 2d;
                            double centerY = (points[0][1] + points[1][1]) / 2d;
                            PlanItems.Add(new CadSegment
                            {
                                Area = centerX,
                                Perimeter = centerY,
                                TypeName = Resources.Strings.p(),
                                Children = BuildCirclePolygon(centerX, centerY, radius),
                                Origin = new[] { centerX, centerY, radius },
                            });
                            return;
                        }
                        if (polyline.IsClosed && points.Count > 2)
                        {
                            // Repeats the first point so the stored outline is explicitly closed.
                            points.Add(points[0]);
                        }
                        addPolyline(points);
                    }
                    return;
                }

                // The Arc test keeps arcs out of this branch, since an arc would otherwise match
                // the Circle pattern. The radius is measured after transforming a rim point, so
                // block scaling applies.
                if (isTarget && z is Circle circle && !(z is Arc))
                {
                    double[] center = mapper.Transform.TransformPoint(circle.Center.X, circle.Center.Y);
                    double[] rim = mapper.Transform.TransformPoint(circle.Center.X + circle.Radius, circle.Center.Y);
                    double radius = Distance(center[0], center[1], rim[0], rim[1]);
                    PlanItems.Add(new CadSegment
                    {
                        Area = center[0],
                        Perimeter = center[1],
                        TypeName = Resources.Strings.p(),
                        Children = BuildCirclePolygon(center[0], center[1], radius),
                        Origin = new[] { center[0], center[1], radius },
                    });
                    return;
                }

                // With a target filter, target-colored dimensions are not read as labels.
                if (isTarget && z is Dimension)
                {
                    return;
                }

                // Entities in other colors go on only if they are TEXT or MTEXT.
                bool isLabelColor = color == ByBlockColor || color == TargetColor || ByLayerColor >= 0 && color == ByLayerColor;
                if (!isLabelColor && !(z is TextEntity) && !(z is MText))
                {
                    return;
                }

                string text = null;
                double textX = 0d;
                double textY = 0d;
                double textRotation = 0d;
                if (z is TextEntity textEntity)
                {
                    text = textEntity.Value;
                    textRotation = textEntity.Rotation;
                    // Left/baseline text sits at its insert point; other alignments use the
                    // alignment point. An anchor at exactly (0, 0) is taken as unset and the other
                    // point is used.
                    bool atInsertPoint = textEntity.HorizontalAlignment == TextHorizontalAlignment.Left
                        && textEntity.VerticalAlignment == TextVerticalAlignmentType.Baseline;
                    var anchor = atInsertPoint ? textEntity.InsertPoint : textEntity.AlignmentPoint;
                    if (anchor.X == 0d && anchor.Y == 0d)
                    {
                        anchor = atInsertPoint ? textEntity.AlignmentPoint : textEntity.InsertPoint;
                    }
                    textX = anchor.X;
                    textY = anchor.Y;
                }
                else if (z is MText mText)
                {
                    text = mText.Value;
                    textRotation = mText.Rotation;
                    textX = mText.InsertPoint.X;
                    textY = mText.InsertPoint.Y;
                }
                else if (z is Dimension dimension && color == TargetColor)
                {
                    DimensionCounter++;
                    double angle = 0d;
                    // radialKind is 1 for diameter, 2 for radius and 0 otherwise. Non-radial
                    // dimensions must be linear or aligned, or they are dropped after being
                    // counted.
                    int radialKind = z is DimensionDiameter ? 1 : z is DimensionRadius ? 2 : 0;
                    if (radialKind <= 0)
                    {
                        if (z is DimensionLinear linear)
                        {
                            angle = linear.Rotation;
                        }
                        else if (z is DimensionAligned aligned)
                        {
                            angle = Math.Atan2(aligned.SecondPoint.Y - aligned.FirstPoint.Y,
                                aligned.SecondPoint.X - aligned.FirstPoint.X);
                        }
                        else
                        {
                            return;
                        }
                    }

                    // The first text found in the dimension's block is preferred, since it is what
                    // the drawing displays.
                    string blockText = null;
                    try
                    {
                        if (dimension.Block != null)
                        {
                            foreach (Entity child in dimension.Block.Entities)
                            {
                                if (child is MText childMText)
                                {
                                    blockText = childMText.Value;
                                    break;
                                }
                                if (child is TextEntity childText)
                                {
                                    blockText = childText.Value;
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    string measured = null;
                    try
                    {
                        measured = dimension.GetMeasurementText();
                    }
                    catch
                    {
                    }
                    if (string.IsNullOrWhiteSpace(measured))
                    {
                        // Math.Round uses banker's rounding by default, so a measurement of 12.5
                        // becomes "12".
                        measured = Math.Round(dimension.Measurement).ToString(CultureInfo.InvariantCulture);
                    }

                    // Precedence: block text, then the dimension's own text with the
                    // Resources.Strings.cMT() placeholder replaced by the measurement, then the
                    // measurement alone.
                    string label = !string.IsNullOrWhiteSpace(blockText)
                        ? blockText
                        : !string.IsNullOrWhiteSpace(dimension.Text)
                            ? (dimension.Text.Contains(Resources.Strings.cMT())
                                ? dimension.Text.Replace(Resources.Strings.cMT(), measured)
                                : dimension.Text)
                            : measured;

                    var middle = dimension.TextMiddlePoint;
                    double[] labelPoint = mapper.Transform.TransformPoint(middle.X, middle.Y);
                    // For radial dimensions, the first token whose number, after scaling, lies in
                    // 100..5000 is stored as the size. Radii are doubled, so a token of 250 at
                    // scale 1 gives 500.
                    if (radialKind > 0)
                    {
                        foreach (string token in EnumerateTokens(label))
                        {
                            Match match = Regex.Match(token.Replace(Resources.Strings.T(), Resources.Strings.p()), Resources.Strings.cMt());
                            if (match.Success && TryParseNumber(match.Value, out double size))
                            {
                                size = size * ScaleFactor * (radialKind == 2 ? 2 : 1);
                                if (size >= 100d && size <= 5000d)
                                {
                                    PlanItems.Add(new CadSegment
                                    {
                                        Area = labelPoint[0],
                                        Perimeter = labelPoint[1],
                                        TypeName = token,
                                        Length = size,
                                    });
                                    break;
                                }
                            }
                        }
                        return;
                    }

                    foreach (string token in EnumerateTokens(label))
                    {
                        // The first token that ParseDimension accepts wins. The dimension angle is
                        // passed through the transform's rotation so block rotation is included.
                        CadSegment parsed = ParseDimension(token, labelPoint[0], labelPoint[1], mapper.Transform.RotationAngle(angle), ScaleFactor);
                        if (parsed != null)
                        {
                            PlanItems.Add(parsed);
                            break;
                        }
                    }
                    return;
                }

                if (text == null)
                {
                    return;
                }

                double[] position = mapper.Transform.TransformPoint(textX, textY);
                double rotation = mapper.Transform.RotationAngle(textRotation);
                List<string> tokens = EnumerateTokens(text).ToList();
                // Text within about 17.5° of horizontal, |sin| < 0.3, in either direction, adds
                // every token as a circular item. Each line is lowered by 0.001 so tokens keep
                // their order when sorted by position.
                if (Math.Abs(Math.Sin(rotation)) < 0.3)
                {
                    for (int n = 0; n < tokens.Count; n++)
                    {
                        PlanItems.Add(new CadSegment
                        {
                            Area = position[0],
                            Perimeter = position[1] - n * 0.001,
                            TypeName = tokens[n],
                            IsCircular = true,
                        });
                    }
                }

                if (!isLabelColor)
                {
                    return;
                }

                for (int n = 0; n < tokens.Count; n++)
                {
                    string part = tokens[n];
                    double y = position[1] - n * 0.001;
                    // Dimension parsing of target-colored text only runs without a target filter;
                    // unparsed tokens fall through to the checks below.
                    if (color == TargetColor && !HasTargetFilter)
                    {
                        CadSegment parsed = ParseDimension(part, position[0], y, rotation, ScaleFactor);
                        if (parsed != null)
                        {
                            PlanItems.Add(parsed);
                            continue;
                        }
                    }

                    // When ByLayerColor equals ByBlockColor, this branch is skipped so the
                    // ByBlockColor rules apply instead. Tokens longer than 30 characters are
                    // dropped.
                    if (ByLayerColor >= 0 && color == ByLayerColor && ByLayerColor != ByBlockColor)
                    {
                        if (part.Length <= 30)
                        {
                            PlanItems.Add(new CadSegment
                            {
                                Area = position[0],
                                Perimeter = y,
                                TypeName = part,
                                IsFlaggedWide = true,
                            });
                        }
                    }
                    else if (color == ByBlockColor
                        && Regex.IsMatch(part, Resources.Strings.cMU())
                        && Regex.IsMatch(part, Resources.Strings.cMu())
                        && part.Length <= 30
                        && !IsSkippableText(part))
                    {
                        // Splits on both ASCII and full-width commas, so one token can yield
                        // several flagged items at the same position.
                        foreach (string piece in part.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            PlanItems.Add(new CadSegment
                            {
                                Area = position[0],
                                Perimeter = y,
                                TypeName = piece.Trim(),
                                IsFlagged = true,
                            });
                        }
                    }
                }
            }

            /// <summary>
            /// Stores the vertex average as the item position; fewer than two points add nothing. A
            /// closed square (0,0), (10,0), (10,10), (0,10), (0,0) averages to (4, 4), because the
            /// repeated first point is counted twice.
            /// </summary>
            internal void AddPolylineCenterItem(List<double[]> z)
            {
                if (z.Count < 2)
                {
                    return;
                }

                PlanItems.Add(new CadSegment
                {
                    Area = z.Average(p => DelegateCache.Instance.FirstValue(p)),
                    Perimeter = z.Average(p => DelegateCache.Instance.SecondValue(p)),
                    TypeName = Resources.Strings.p(),
                    Children = z,
                });
            }
        }

        private sealed class VertexMapper
        {
            /// <summary>
            /// Holds the transform captured by the vertex-mapping lambda in WalkEntity.
            /// </summary>
            public Affine2D Transform;

            internal double[] TransformVertex(LwPolyline.Vertex z)
            {
                return Transform.TransformPoint(z.Location.X, z.Location.Y);
            }
        }

        private sealed class LabelCandidate
        {
            /// <summary>
            /// The item other candidates are measured against. DistanceSelector caches GetAbsDeltaA
            /// once FindBestMatch first needs it.
            /// </summary>
            public CadSegment ReferenceItem;
            public Func<CadSegment, double> DistanceSelector;

            /// <summary>
            /// Accepts other items offset sideways by more than 1e-6 whose vertical offset is at
            /// most a quarter of that, a cone of about 14°. From (0, 0), the item (100, 20) passes
            /// and (100, 30) fails.
            /// </summary>
            internal bool IsNearbyAligned(CadSegment z)
            {
                return !ReferenceEquals(z, ReferenceItem)
                    && Math.Abs(z.Area - ReferenceItem.Area) > 1e-06
                    && Math.Abs(z.Perimeter - ReferenceItem.Perimeter) <= Math.Abs(z.Area - ReferenceItem.Area) * 0.25;
            }

            internal double GetAbsDeltaA(CadSegment z)
            {
                return Math.Abs(z.Area - ReferenceItem.Area);
            }
        }

        private sealed partial class CandidateFinder
        {
            public List<CadSegment> Items;
            public List<CadSegment> Candidates2;
            public double Tolerance;
            public Func<CadSegment, CadSegment> KeySelector;
            public List<CadSegment> ResultItems;
            public LabelCandidate Context;

            /// <summary>
            /// Keeps items whose name NameSetFilter finds in z and returns the one with the
            /// smallest |ΔArea| from Context.ReferenceItem. When none match, it returns null.
            /// OrderBy is stable, so ties keep list order. Context and its ReferenceItem must be
            /// set first.
            /// </summary>
            internal CadSegment FindBestMatch(string[] z)
            {
                var filter = new NameSetFilter();
                filter.Names = z;
                return Items
                    .Where(item => filter.IsInNames(item))
                    .OrderBy(Context.DistanceSelector ?? (Context.DistanceSelector = Context.GetAbsDeltaA))
                    .FirstOrDefault();
            }
        }
    }
}
