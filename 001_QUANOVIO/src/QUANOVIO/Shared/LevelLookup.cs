using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    // Element → level resolution for the grid/level filters. Host-level parameters are
    // read first, then Element.LevelId. Only without either does the bbox-elevation walk
    // apply: the element's bottom is compared with the elevation-sorted levels, allowing
    // a small tolerance plus the downward allowance taken from the plan view passed to
    // UseView (zero until UseView is called).
    // Sorted levels are cached per document, so we do not re-enumerate an entire
    // model's Levels for every element.
    public static class LevelLookup
    {
        /// <summary>
        /// Order matters. The first parameter holding the id of a Level wins, and the later ones
        /// are not read.
        /// </summary>
        static readonly BuiltInParameter[] HostParams =
        {
            BuiltInParameter.FAMILY_HOST_LEVEL_PARAM,
            BuiltInParameter.SCHEDULE_LEVEL_PARAM,
            BuiltInParameter.ROBOT_LEVEL_PARAM,
            BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
            BuiltInParameter.GROUP_LEVEL
        };

        // Tolerance (ft) for an element's bottom sitting just below its level's elevation.
        const double BaseAllowance = 0.16404199475065617; // 5 cm

        /// <summary>
        /// Static and shared. It is set by UseView and applies to every later FromElevation call,
        /// in any document, until UseView runs again.
        /// </summary>
        static double _deepestAllowance;

        public static Level Of(Document doc, Element e)
        {
            if (doc == null || e == null) return null;
            // A parameter that throws or names a non-Level is passed over so the next one can be
            // tried.
            foreach (var bip in HostParams)
            {
                try
                {
                    Parameter p = e.get_Parameter(bip);
                    if (p == null || p.StorageType != StorageType.ElementId) continue;
                    var lvl = doc.GetElement(p.AsElementId()) as Level;
                    if (lvl != null) return lvl;
                }
                catch { }
            }
            try
            {
                // Element.LevelId for elements with no host-level parameter.
                ElementId lid = e.LevelId;
                if (lid != null && lid != ElementId.InvalidElementId
                    && doc.GetElement(lid) is Level lvl) return lvl;
            }
            catch { }
            return FromElevation(doc, e);
        }

        /// <summary>Derive the downward allowance from a plan view's range: the distance
        /// from the view's own level down to its view-depth plane. The plane's level is
        /// read directly, or resolved through Current (the view's own level) and
        /// LevelBelow (the next lower level). Non-plan and ceiling-plan views, views
        /// without a level and planes that resolve to no level leave the allowance
        /// cleared.</summary>
        public static void UseView(View view)
        {
            // Cleared first so an early return or failure leaves zero, not the previous view's
            // value.
            _deepestAllowance = 0;
            try
            {
                var vp = view as ViewPlan;
                if (vp == null || vp.ViewType == ViewType.CeilingPlan) return;
                var cutLevel = vp.GenLevel;
                if (cutLevel == null) return;
                PlanViewRange vr = vp.GetViewRange();
                ElementId planeId = vr.GetLevelId(PlanViewPlane.ViewDepthPlane);
                double planeOffset = vr.GetOffset(PlanViewPlane.ViewDepthPlane);
                var deepest = vp.Document.GetElement(planeId) as Level;
                // When the plane id is not a Level element, the Current and LevelBelow markers are
                // resolved here instead.
                if (deepest == null && planeId == PlanViewRange.Current)
                    deepest = cutLevel;
                else if (deepest == null && planeId == PlanViewRange.LevelBelow)
                {
                    // LevelBelow = the level under the view's own level.
                    var doc = vp.Document;
                    List<Level> sortedForCut = SortedLevels(doc);
                    int cutIdx = sortedForCut.FindIndex(l => l.Id == cutLevel.Id);
                    // Index 0 (lowest level) or -1 (not found) gives no level below, so the
                    // allowance stays zero.
                    deepest = cutIdx > 0 ? sortedForCut[cutIdx - 1] : null;
                }
                if (deepest == null) return;
                // Example: view level at 10 ft, depth plane on the level below at 0 ft with offset
                // -1 ft. Floor is -1 ft and the allowance 11 ft.
                double floor = deepest.Elevation + planeOffset;
                double rest = cutLevel.Elevation - floor;
                // A depth plane at or above the view's own level adds nothing.
                if (rest > 0) _deepestAllowance = rest;
            }
            catch { _deepestAllowance = 0; }
        }

        static Level FromElevation(Document d, Element e)
        {
            try
            {
                // Element types and view-specific elements have no level by elevation.
                if (!(e is ElementType) && !e.ViewSpecific)
                {
                    BoundingBoxXYZ bb = e.get_BoundingBox(null);
                    if (bb != null && bb.Min != null)
                    {
                        // With a non-identity transform, use the lower transformed Z.
                        double bz = bb.Min.Z;
                        // With a transform Min is local, so the lower Z of the two transformed
                        // corners is used.
                        if (bb.Transform != null && !bb.Transform.IsIdentity)
                            bz = Math.Min(bb.Transform.OfPoint(bb.Min).Z,
                                          bb.Transform.OfPoint(bb.Max).Z);

                        List<Level> levels = SortedLevels(d);
                        if (levels.Count == 0) return null;
                        // Walk the SORTED list up and keep the last level at or below the
                        // element's bottom plus the allowance (the lowest level at least).
                        Level found = levels[0];
                        // Example: bottom at 9.9 ft with no view allowance gives a limit of about
                        // 10.064 ft, so a level at 10 ft is chosen over one at 0 ft.
                        double limit = bz + BaseAllowance + _deepestAllowance;
                        foreach (var lvl in levels)
                        {
                            // Levels ascend, so the first one above the limit ends the walk.
                            if (lvl.Elevation > limit) break;
                            found = lvl;
                        }
                        return found;
                    }
                }
            }
            catch { }
            return null;
        }

        // Sorted levels are memoized per document. The cached list is reused for the same
        // document for up to 10 seconds while all its levels are still valid; a different
        // document rebuilds immediately.
        static Document _cachedFor;
        static List<Level> _sorted;
        static DateTime _cachedAt;

        static List<Level> SortedLevels(Document d)
        {
            // Reuse needs the same document, an age under 10 s and no deleted level. A level added
            // inside that window is not seen until the cache expires.
            if (ReferenceEquals(d, _cachedFor) && _sorted != null &&
                (DateTime.Now - _cachedAt).TotalSeconds < 10 &&
                _sorted.All(l => l.IsValidObject)) return _sorted;
            _sorted = new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            _cachedFor = d;
            _cachedAt = DateTime.Now;
            return _sorted;
        }

        /// <summary>Level NAME of an element, or null.</summary>
        public static string NameOf(Document doc, Element e)
        {
            Level lvl = Of(doc, e);
            if (lvl == null) return null;
            try { return lvl.Name; } catch { return null; }
        }

        /// <summary>Does the element resolve to this level name (case-insensitive)?
        /// Null/empty filter = no filter.</summary>
        public static bool Matches(Document doc, Element e, string levelName)
        {
            // An empty filter matches every element, including ones with no level.
            if (string.IsNullOrEmpty(levelName)) return true;
            string n = NameOf(doc, e);
            return n != null && string.Equals(n, levelName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Level names available across a document and, optionally, its linked models
        /// (fails per step). Elevation-ordered per document, case-insensitively distinct,
        /// host names first.
        /// </summary>
        public static List<string> NamesFor(Document host, bool includeLinked)
        {
            var levels = new List<string>();
            // Case-insensitive, so a name differing only in case is listed once, host spelling
            // first.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (host == null) return levels;
            try
            {
                foreach (string n in OrderedNames(host))
                    if (seen.Add(n)) levels.Add(n);
            }
            catch { }
            if (!includeLinked) return levels;
            try
            {
                // A failure partway through keeps the names gathered so far.
                foreach (LinkedDocRef r in LinkTree.Collect(host, null))
                    if (r != null && r.Document != null)
                        foreach (string n in OrderedNames(r.Document))
                            if (seen.Add(n)) levels.Add(n);
            }
            catch { }
            return levels;
        }

        static List<string> OrderedNames(Document d)
        {
            try
            {
                // Levels whose name cannot be read or is blank are left out.
                return new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .Select(l => { try { return l.Name; } catch { return null; } })
                    .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
