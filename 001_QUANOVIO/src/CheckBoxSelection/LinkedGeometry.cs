/*
 * Extracts solids from the mass elements of a linked Revit document, moved into host coordinates
 * by the link's total transform, and probes them with vertical lines. GetLinkSolids builds one
 * solid group per element. FlattenSolids merges the groups for AnySolidInRange and
 * SampleCurveElevations, while GetIndicesOfSolidsInRange keeps them apart so it can report which
 * groups are hit. Both probes build a bound line at a point's X and Y, running from 1.0 below minZ
 * to 1.0 above maxZ, and read the Z of each intersection segment's ends. SampleCurveElevations
 * clusters the Z values it finds with MergeClose.
 */
namespace CheckBoxSelection;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

internal static class LinkedGeometry
{
    /// <summary>
    /// Returns one inner list per mass element that yielded at least one solid, so a group's index
    /// counts only such elements and not every collected element; a link with no loaded document
    /// gives an empty list.
    /// </summary>
    public static List<List<Solid>> GetLinkSolids(RevitLinkInstance link)
    {
        Document linkDoc = link.GetLinkDocument();
        // Each solid is transformed by this in CollectSolids, so every later intersection test
        // runs in host coordinates.
        Transform transform = link.GetTotalTransform();
        List<List<Solid>> solids = new();
        if (linkDoc == null) return solids;

        foreach (Element element in new FilteredElementCollector(linkDoc)
            .OfCategory(BuiltInCategory.OST_Mass)
            .WhereElementIsNotElementType()
            .ToElements())
        {
            var opts = new Options { DetailLevel = ViewDetailLevel.Fine };
            GeometryElement geometry = element.get_Geometry(opts);
            if (geometry == null) continue;

            List<Solid> elementSolids = new();
            CollectSolids(geometry, transform, elementSolids);
            // Elements whose geometry holds no solid above the volume threshold add no group.
            if (elementSolids.Count > 0) solids.Add(elementSolids);
        }

        return solids;
    }

    /// <summary>
    /// Flattens the per-element solid list (from GetLinkSolids) into a single
    /// List&lt;Solid&gt; suitable for passing to AnySolidInRange / SampleCurveElevations.
    /// </summary>
    public static List<Solid> FlattenSolids(List<List<Solid>> solidGroups)
    {
        List<Solid> result = new();
        if (solidGroups != null)
        {
            foreach (var group in solidGroups)
            {
                if (group != null) result.AddRange(group);
            }
        }

        return result;
    }

    /// <summary>
    /// Walks the geometry recursively, adding a transformed copy of each solid with volume above
    /// 1e-9; objects that are neither solids nor geometry instances are skipped.
    /// </summary>
    private static void CollectSolids(GeometryElement geometry, Transform transform, List<Solid> result)
    {
        foreach (GeometryObject obj in geometry)
        {
            if (obj is Solid solid && solid.Volume > 1e-9)
            {
                result.Add(SolidUtils.CreateTransformed(solid, transform));
            }
            else if (obj is GeometryInstance instance)
            {
                // Nested instance geometry gets the same link transform, so nested solids end up
                // in the same coordinates as top-level ones.
                CollectSolids(instance.GetInstanceGeometry(), transform, result);
            }
        }
    }

    /// <summary>
    /// Stops at the first solid whose vertical intersection overlaps the range; a null or empty
    /// list gives false.
    /// </summary>
    public static bool AnySolidInRange(List<Solid> solids, XYZ point, double minZ, double maxZ)
    {
        if (solids == null) return false;
        foreach (var solid in solids)
        {
            if (SolidSpansRange(solid, point, minZ, maxZ)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true if the vertical line through the point's X/Y intersects the solid
    /// in a segment that overlaps the range (minZ, maxZ).
    /// </summary>
    private static bool SolidSpansRange(Solid solid, XYZ point, double minZ, double maxZ)
    {
        Line line;
        try
        {
            // Extending 1.0 past each end lets the probe reach beyond the range, so segments
            // crossing minZ or maxZ are found; a Revit exception here or below counts as no hit
            // instead of propagating.
            line = Line.CreateBound(
                new XYZ(point.X, point.Y, minZ - 1.0),
                new XYZ(point.X, point.Y, maxZ + 1.0));
        }
        catch { return false; }

        SolidCurveIntersection intersection;
        try { intersection = solid.IntersectWithCurve(line, new SolidCurveIntersectionOptions()); }
        catch { return false; }

        if (intersection == null) return false;

        for (int i = 0; i < intersection.SegmentCount; i++)
        {
            Curve segment;
            try { segment = intersection.GetCurveSegment(i); }
            catch { continue; }

            if (segment == null) continue;

            double z0 = segment.GetEndPoint(0).Z;
            double z1 = segment.GetEndPoint(1).Z;
            double low = Math.Min(z0, z1);
            double high = Math.Max(z0, z1);

            // Strict overlap with a 0.0001 margin: for range 4 to 10, segment 2 to 5 passes (5 >
            // 4.0001 and 2 < 9.9999), while segment 2 to 4 only touches minZ and fails.
            if (high > minZ + 0.0001 && low < maxZ - 0.0001)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the indices of groups having any solid that overlaps the range, joined with
    /// Resources.Strings.T(); a null list returns Resources.Strings.p() instead.
    /// </summary>
    public static string GetIndicesOfSolidsInRange(List<List<Solid>> solidGroups, XYZ point, double minZ, double maxZ)
    {
        if (solidGroups == null) return Resources.Strings.p();

        List<int> indices = new();
        for (int index = 0; index < solidGroups.Count; index++)
        {
            List<Solid> group = solidGroups[index];
            bool hit = false;

            if (group != null)
            {
                foreach (Solid solid in group)
                {
                    if (SolidSpansRange(solid, point, minZ, maxZ))
                    {
                        hit = true;
                        break;
                    }
                }
            }

            if (hit) indices.Add(index);
        }

        return string.Join(Resources.Strings.T(), indices);
    }

    /// <summary>
    /// Samples the curve and collects the Z values where vertical lines through the
    /// samples enter or leave the solids within the range, merged within a tolerance.
    /// </summary>
    public static List<double> SampleCurveElevations(List<Solid> solids, Curve curve, double minZ, double maxZ)
    {
        List<double> elevations = new();
        if (curve == null || solids == null || solids.Count == 0) return elevations;

        SolidCurveIntersectionOptions options = new();
        // 24 intervals give 25 samples at normalized parameters 0, 1/24, ..., 1, so both curve
        // ends are probed.
        const int numSamples = 24;

        for (int sample = 0; sample <= numSamples; sample++)
        {
            double parameter = (double)sample / numSamples;
            XYZ point;
            // The true argument makes the parameter normalized; a failed evaluation skips the
            // sample.
            try { point = curve.Evaluate(parameter, true); }
            catch { continue; }

            Line line;
            try
            {
                line = Line.CreateBound(
                    new XYZ(point.X, point.Y, minZ - 1.0),
                    new XYZ(point.X, point.Y, maxZ + 1.0));
            }
            catch { continue; }

            foreach (Solid solid in solids)
            {
                SolidCurveIntersection intersection;
                try { intersection = solid.IntersectWithCurve(line, options); }
                catch { continue; }

                if (intersection == null) continue;

                for (int i = 0; i < intersection.SegmentCount; i++)
                {
                    Curve segment;
                    try { segment = intersection.GetCurveSegment(i); }
                    catch { continue; }

                    if (segment == null) continue;

                    double z0 = segment.GetEndPoint(0).Z;
                    double z1 = segment.GetEndPoint(1).Z;
                    double low = Math.Min(z0, z1);
                    double high = Math.Max(z0, z1);

                    // Each segment end is tested on its own and kept only if strictly inside the
                    // range by the 0.0001 margin, so a solid spanning the whole probe contributes
                    // nothing.
                    if (low > minZ + 0.0001 && low < maxZ - 0.0001) elevations.Add(low);
                    if (high > minZ + 0.0001 && high < maxZ - 0.0001) elevations.Add(high);
                }
            }
        }

        // Elevations from different samples and solids that lie within 0.02 of each other collapse
        // into one averaged value.
        return MergeClose(elevations, 0.02);
    }

    /// <summary>
    /// Sorts values in place, groups them by distance from each cluster's first value rather than
    /// from the previous value, and returns each cluster's mean. With tolerance 0.02, [3.00, 3.01,
    /// 3.03, 5.0] gives 3.005, 3.03 and 5.0, because 3.03 is 0.03 from 3.00 and starts a new
    /// cluster.
    /// </summary>
    private static List<double> MergeClose(List<double> values, double tolerance)
    {
        List<double> result = new();
        if (values == null || values.Count == 0) return result;

        values.Sort();
        double sum = values[0];
        double clusterStart = values[0];
        int count = 1;

        for (int i = 1; i < values.Count; i++)
        {
            if (values[i] - clusterStart <= tolerance)
            {
                sum += values[i];
                count++;
            }
            else
            {
                result.Add(sum / count);
                sum = values[i];
                count = 1;
                clusterStart = values[i];
            }
        }

        result.Add(sum / count);
        return result;
    }

    /// <summary>
    /// Picks the highest level whose elevation is not above the given elevation plus 1e-6, so a
    /// level at exactly that height qualifies; returns null when no level does.
    /// </summary>
    public static Level FindHighestLevelAtOrBelow(IEnumerable<Level> levels, double elevation)
    {
        return levels
            .Where(level => level.Elevation <= elevation + 1e-6)
            .OrderByDescending(level => level.Elevation)
            .FirstOrDefault();
    }

}
