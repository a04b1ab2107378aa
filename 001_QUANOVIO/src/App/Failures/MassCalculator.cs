/*
 * Gathers every mass-category instance from the host document and from each link whose document
 * can be read, and keeps each one's solids in host coordinates, their total volume, their bounding
 * corners and one parameter value read once at build time. Build must run before Sample. Sample
 * then tests an element against the stored masses: first a cheap box check with a 1 mm margin,
 * then the volume of solid intersections. It returns the distinct non-blank values of every mass
 * that holds at least 99.9% of the element's volume. When it returns null, LastWhy records why,
 * and Revit API errors are swallowed so a failing link, element or boolean operation is simply
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using QUANOVIO.ParameterFill.Handlers;

namespace App.Failures
{
    /// <summary>호스트와 로드된 링크 문서의 체적질량 형상을 AABB와 함께 사전 수집하고,
    /// 요소를 포괄하는 체적질량의 파라미터 값을 돌려준다.</summary>
    internal sealed class MassCalculator
    {
        // 포괄 판정 허용 오차 1mm(피트 단위).
        private const double STRATA_MARGIN_FT = 0.0032808398950131233;
        /// <summary>
        /// Cubic feet. Solids, mass totals and element totals at or below this count as empty.
        /// </summary>
        private const double MIN_VOLUME = 1e-9;

        /// <summary>
        /// One stored mass: the corners bound all of its solids, Volume is their summed volume, and
        /// Label is the parameter value, which may be null.
        /// </summary>
        private sealed class MassItem
        {
            /// <summary>
            /// The corners come from BoundsOf over solids that are already transformed, so they are
            /// in host coordinates.
            /// </summary>
            public XYZ MinCorner;   // 보수적 AABB
            public XYZ MaxCorner;
            public double Volume;
            public string Label;
            public List<Solid> Solids = new List<Solid>();
        }

        private readonly List<MassItem> _entries = new List<MassItem>();

        // 채움 시점 스냅샷이므로 파라미터 변경은 재실행이 필요하다.
        public int MassCount { get { return _entries.Count; } }
        /// <summary>
        /// Counts non-null, non-empty labels; a whitespace-only label counts here even though
        /// Sample later drops it.
        /// </summary>
        public int MassWithValue { get { return _entries.Count(e => !string.IsNullOrEmpty(e.Label)); } }

        /// <summary>마지막 Sample 호출에서 값을 얻지 못한 원인.</summary>
        public SkipReason LastWhy { get; private set; }

        /// <summary>
        /// Sample returns null with Excluded for mass elements, NoGeometry when neither solids nor
        /// a bounding box exist, NoMatch when no mass encloses the element, and NoLabels when the
        /// enclosing masses all have blank values.
        /// </summary>
        public enum SkipReason { None, NoGeometry, NoMatch, NoLabels, Excluded }

        /// <summary>호스트와 로드된 링크 문서의 체적질량을 수집한다. 선택 키셋이 있으면 그 항목만.</summary>
        public static MassCalculator Build(Document host, string valueParamName, HashSet<string> selectedSet = null)
        {
            var s = new MassCalculator();
            // 선택 키셋. null/0건이면 전체 수집.
            s._selected = selectedSet != null && selectedSet.Count > 0 ? selectedSet : null;
            // Host masses get no transform and a null link id, and the selection key is built with
            // that null id.
            s.CollectDoc(host, null, null, valueParamName);
            try
            {
                foreach (var li in new FilteredElementCollector(host)
                    .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    // A link that returns null or throws here is skipped.
                    Document ld = null; try { ld = li.GetLinkDocument(); } catch { }
                    if (ld == null) continue;
                    // If the transform cannot be read, t stays null and that link's solids are
                    // kept untransformed.
                    Transform t = null; try { t = li.GetTotalTransform(); } catch { }
                    s.CollectDoc(ld, t, li.Id, valueParamName);
                }
            }
            catch { }
            return s;
        }

        private HashSet<string> _selected;

        private void CollectDoc(Document doc, Transform trf, ElementId hostLinkId, string paramName)
        {
            IList<Element> massEls;
            try
            {
                massEls = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Mass)
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            catch { return; }
            foreach (var elem in massEls)
            {
                // A failure on one mass skips only that mass.
                try
                {
                    // 선택 모드에선 선택 키셋 밖이면 제외.
                    if (_selected != null && !_selected.Contains(PickMassHandler.Key(hostLinkId, elem.Id))) continue;
                    // The label is read before the geometry checks, and a null label is still
                    // stored.
                    var entry = new MassItem { Label = ReadValue(elem, paramName) };
                    foreach (var s in GetMassSolids(elem, trf)) entry.Solids.Add(s);
                    // Masses with no usable solids, or with a total volume at or below MIN_VOLUME,
                    // are not stored and so can never match.
                    if (entry.Solids.Count == 0) continue;
                    entry.Volume = entry.Solids.Sum(s => s.Volume);
                    if (entry.Volume <= MIN_VOLUME) continue;
                    XYZ mn, mx;
                    BoundsOf(entry.Solids, out mn, out mx);
                    entry.MinCorner = mn;
                    entry.MaxCorner = mx;
                    _entries.Add(entry);
                }
                catch { }
            }
        }

        /// <summary>채움 시점 1회 읽음. 인스턴스에 없으면 타입 파라미터에서 찾는다.</summary>
        private static string ReadValue(Element e, string paramName)
        {
            // With no parameter name, every label is null, so any match in Sample ends with
            // NoLabels.
            if (string.IsNullOrEmpty(paramName)) return null;
            Parameter p = null;
            try { p = e.LookupParameter(paramName); } catch { }
            if (p == null)
            {
                try
                {
                    // 인스턴스에 없을 때만 타입에서 찾는다.
                    var typeEl = e.Document.GetElement(e.GetTypeId());
                    if (typeEl != null) p = typeEl.LookupParameter(paramName);
                }
                catch { }
            }
            // A parameter that exists but has no value gives null, the same result as a missing
            // parameter.
            if (p == null || !p.HasValue) return null;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString();
                    // Integers prefer the formatted display text and fall back to the raw number,
                    // e.g. "3", when the display text is empty.
                    case StorageType.Integer:
                    {
                        var s = p.AsValueString();
                        return string.IsNullOrEmpty(s) ? p.AsInteger().ToString() : s;
                    }
                    // Doubles and element ids use the display string, so their text follows the
                    // document's unit formatting.
                    default: return p.AsValueString();
                }
            }
            catch { return null; }
        }

        /// <summary>요소를 부피 99.9% 이상 포괄하는 체적질량들의 값을 모아 돌려준다.
        /// 없으면 null이고 원인은 LastWhy에 남는다.</summary>
        public string Sample(Element e, Transform trf)
        {
            // The reason is reset on every call so an earlier reason does not leak into this one.
            LastWhy = SkipReason.None;
            try
            {
                if (e?.Category != null && e.Category.Id.ToLongId() == (long)BuiltInCategory.OST_Mass)
                {
                    // 체적질량 자신은 대상이 아니다.
                    LastWhy = SkipReason.Excluded; return null;
                }
            }
            catch { }
            // The element's solids use the same transform the caller passes, so they should end up
            // in the same host coordinates as the masses.
            var solids = GetMassSolids(e, trf).ToList();
            double eVol = solids.Sum(sl => sl.Volume);
            if (solids.Count == 0 || eVol <= MIN_VOLUME)
            {
                // 형상이 Solid로 잡히지 않으면 바운딩박스 직육면체로 근사해 포괄 판정을 살린다.
                Solid box = HullBox3D(e, trf);
                // The padded box makes eVol slightly larger than the element, so the mass must
                // hold the whole padded box.
                if (box == null) { LastWhy = SkipReason.NoGeometry; return null; }
                solids = new List<Solid> { box };
                eVol = box.Volume;
            }
            XYZ gMin, gMax;
            BoundsOf(solids, out gMin, out gMax);   // 형상 바운딩박스

            // 포괄 조건: 이 형상과 체적질량의 교집합 부피가 (±허용) 이 형상 부피 그대로인 것(=완전 포괄).
            var found = new List<MassItem>();
            // The box test prunes masses before the costly boolean work. Survivors are visited
            // from smallest volume upward, so found ends up in ascending volume order.
            foreach (var d in _entries.Where(d => Contains(d, gMin, gMax)).OrderBy(d => d.Volume))
            {
                // Sums the intersection volume of every element solid with every solid of this
                // mass.
                double sum = 0;
                foreach (var nmSolid in solids)
                {
                    foreach (var h in d.Solids)
                    {
                        try
                        {
                            Solid inter = BooleanOperationsUtils.ExecuteBooleanOperation(nmSolid, h, BooleanOperationsType.Intersect);
                            // A boolean operation that throws adds nothing to the sum, which can
                            // make this mass miss.
                            if (inter != null) sum += inter.Volume;
                        }
                        catch { }
                    }
                }
                // Example: an element of 2.0 ft³ needs at least 1.998 ft³ of overlap; 1.997 ft³ is
                // rejected.
                if (sum >= eVol * 0.999) found.Add(d);
            }
            if (found.Count == 0) { LastWhy = SkipReason.NoMatch; return null; }
            // Values are trimmed, blanks are dropped and duplicates are compared ordinally, so "A"
            // and "a" are both kept.
            var distinctVals = found
                .Select(f => f.Label?.Trim())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (distinctVals.Count == 0) { LastWhy = SkipReason.NoLabels; return null; }
            // The separator is whatever Resources.Strings.Bz() returns.
            return string.Join(Resources.Strings.Bz(), distinctVals);
        }

        /// <summary>
        /// The mass box must cover the element box on all three axes, with each side relaxed by the
        /// margin. Example: a mass min X of 10.000 against an element min X of 9.998 passes,
        /// because 10.000 &lt;= 9.998 + 0.00328.
        /// </summary>
        private static bool Contains(MassItem d, XYZ gMin, XYZ gMax)
        {
            double m = STRATA_MARGIN_FT;
            return d.MinCorner.X <= gMin.X + m && d.MinCorner.Y <= gMin.Y + m && d.MinCorner.Z <= gMin.Z + m
                && d.MaxCorner.X >= gMax.X - m && d.MaxCorner.Y >= gMax.Y - m && d.MaxCorner.Z >= gMax.Z - m;
        }

        /// <summary>요소 바운딩박스를 약간 키운 직육면체 Solid(호스트 좌표). 실패하면 null.</summary>
        private static Solid HullBox3D(Element e, Transform trf)
        {
            try
            {
                BoundingBoxXYZ bb = null;
                try { bb = e.get_BoundingBox(null); } catch { }
                if (bb == null) return null;
                // The box's own transform is combined with the link transform so the result lands
                // in host coordinates.
                Transform t = bb.Transform ?? Transform.Identity;
                if (trf != null && !trf.IsIdentity) t = trf.Multiply(t);
                // 0.003 ft on each side, so each edge grows by 0.006 ft; a 1 ft cube becomes about
                // 1.018 ft³.
                const double pad = 0.003;
                double minX = Math.Min(bb.Min.X, bb.Max.X) - pad;
                double maxX = Math.Max(bb.Min.X, bb.Max.X) + pad;
                double minY = Math.Min(bb.Min.Y, bb.Max.Y) - pad;
                double maxY = Math.Max(bb.Min.Y, bb.Max.Y) + pad;
                double minZ = Math.Min(bb.Min.Z, bb.Max.Z) - pad;
                double maxZ = Math.Max(bb.Min.Z, bb.Max.Z) + pad;
                // The bottom rectangle is extruded along Z by the full height, giving a box
                // aligned to the bounding box's local axes before t is applied.
                var loop = new CurveLoop();
                var p0 = new XYZ(minX, minY, minZ);
                var p1 = new XYZ(maxX, minY, minZ);
                var p2 = new XYZ(maxX, maxY, minZ);
                var p3 = new XYZ(minX, maxY, minZ);
                loop.Append(Line.CreateBound(p0, p1));
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p0));
                Solid box = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, maxZ - minZ);
                return t.IsIdentity ? box : SolidUtils.CreateTransformed(box, t);
            }
            catch { return null; }
        }

        /// <summary>요소의 Solid(인스턴스 형상 포함)를 모아 링크 변환을 적용해 돌려준다.</summary>
        private static IEnumerable<Solid> GetMassSolids(Element e, Transform trf)
        {
            var list = new List<Solid>();
            GeometryElement geo = null;
            try { geo = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false }); } catch { }
            if (geo != null) CollectSolids(geo, list);
            // Each solid is transformed on its own; a solid whose transform throws is dropped.
            if (trf != null && !trf.IsIdentity)
            {
                return list.Select(sl =>
                {
                    try { return SolidUtils.CreateTransformed(sl, trf); }
                    catch { return null; }
                }).Where(sl => sl != null).ToList();
            }
            return list;
        }

        /// <summary>
        /// Recurses into geometry instances, whose instance geometry comes back already placed, so
        /// nested family solids are included.
        /// </summary>
        private static void CollectSolids(GeometryElement geo, List<Solid> acc)
        {
            foreach (GeometryObject go in geo)
            {
                if (go is Solid sl)
                {
                    // Solids at or below MIN_VOLUME, such as empty solids, are skipped.
                    if (sl.Volume > MIN_VOLUME) acc.Add(sl);
                }
                else if (go is GeometryInstance gi)
                {
                    GeometryElement inner = null;
                    try { inner = gi.GetInstanceGeometry(); } catch { }
                    if (inner != null) CollectSolids(inner, acc);
                }
            }
        }

        private static void BoundsOf(IEnumerable<Solid> solids, out XYZ min, out XYZ max)
        {
            // If no solid yields a bounding box, min stays at double.MaxValue and max at
            // double.MinValue.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var sl in solids)
            {
                BoundingBoxXYZ bb = null;
                try { bb = sl.GetBoundingBox(); } catch { }
                if (bb == null) continue;
                Transform t = bb.Transform ?? Transform.Identity;
                // All eight corners pass through the box transform because a rotated box can reach
                // its extremes at any corner. The result is axis-aligned and can be larger than
                // the solid.
                foreach (double x in new[] { bb.Min.X, bb.Max.X })
                {
                    foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    {
                        foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                        {
                            XYZ p = t.OfPoint(new XYZ(x, y, z));
                            minX = Math.Min(minX, p.X);
                            minY = Math.Min(minY, p.Y);
                            minZ = Math.Min(minZ, p.Z);
                            maxX = Math.Max(maxX, p.X);
                            maxY = Math.Max(maxY, p.Y);
                            maxZ = Math.Max(maxZ, p.Z);
                        }
                    }
                }
            }
            min = new XYZ(minX, minY, minZ);
            max = new XYZ(maxX, maxY, maxZ);
        }
    }
}
