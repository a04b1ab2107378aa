/*
 * Finds pairs of mesh parts that cross, enclose or duplicate one another, either within one
 * selection or between two selections. FindClearancePairs sorts parts by minimum X and sweeps
 * them. An active list holds the earlier parts whose X range still reaches the current one, and
 * candidate pairs are filtered by set membership, Y/Z bounds, name and key. ClassifyPair then runs
 * the exact geometry, moving from a bounds duplicate test through triangle crossing, ray-parity
 * containment and interior sampling. EstimateOverlapPercent sizes each hit, and vertex positions
 * and part volumes are cached per MeshModel across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Geometry
{
    internal static class ClearanceFinder
    {
        /// <summary>
        /// Float copy of each model's vertex positions, built once by GetVertexArray; the weak
        /// table keeps an entry only while its MeshModel is alive.
        /// </summary>
        private static readonly ConditionalWeakTable<MeshModel, float[]> vertexCache = new ConditionalWeakTable<MeshModel, float[]>();
        /// <summary>
        /// Per-part enclosed volumes for each model, indexed by part number; -1 marks a part whose
        /// volume GetPartVolume has not yet computed.
        /// </summary>
        private static readonly ConditionalWeakTable<MeshModel, double[]> volumeCache = new ConditionalWeakTable<MeshModel, double[]>();

        /// <summary>
        /// Cap on returned pairs; FindClearancePairs stops the whole sweep as soon as this many are
        /// found, so a capped list is partial.
        /// </summary>
        public const int MaxResultCount = 5000;

        /// <summary>
        /// A null secondSet compares firstSet with itself. Cancellation returns the pairs found so
        /// far. Tolerance acts as a required overlap: bounds must overlap by at least tol on every
        /// axis before the exact tests run.
        /// </summary>
        public static List<CheckPair> FindClearancePairs(MeshModel mesh, ICollection<int> firstSet, ICollection<int> secondSet, bool sameNameOnly, double tolerance, Func<bool> isCancelled, Action<int> reportProgress)
        {
            List<CheckPair> results = new List<CheckPair>();
            // A missing mesh or missing group offsets yields an empty list rather than an
            // exception.
            if (mesh == null || mesh.GroupOffsets == null)
            {
                return results;
            }
            HashSet<int> first = new HashSet<int>(firstSet);
            // Aliasing second to first makes every pair inside firstSet eligible, and the
            // set-membership filter below is skipped in that case.
            HashSet<int> second = secondSet == null ? first : new HashSet<int>(secondSet);
            // Parts with no triangles are dropped; sorting by MinX is what lets the sweep discard
            // a part for good once its MaxX falls behind.
            int[] order = first.Union(second).Where((int part) => mesh.GroupCounts[part] > 0).OrderBy((int part) => mesh.Bounds[part].MinX).ToArray();
            float[] vertices = GetVertexArray(mesh);
            List<int> active = new List<int>();
            int processed = 0, lastPercent = -1;

            float tol = (float)tolerance;

            foreach (int current in order)
            {
                // processed is incremented before the mask test, so cancellation and progress are
                // checked when it reaches 64, 128 and so on; with 640 parts that reports 10, 20 …
                // 100 percent.
                if (((processed = processed + 1) & 63) == 0)
                {
                    if (isCancelled()) break;
                    // Long arithmetic keeps processed * 100 from overflowing int on very large
                    // part counts.
                    int percent = (int)(processed * 100L / order.Length);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        reportProgress(percent);
                    }
                }
                PartBounds currentBounds = mesh.Bounds[current];
                // Later parts only have larger MinX, so a part whose MaxX ends before current.MinX
                // + tol can never overlap any remaining part and leaves the active list for good.
                active.RemoveAll((int part) => mesh.Bounds[part].MaxX < currentBounds.MinX + tol);
                // Every active part comes earlier in the order, so each unordered pair is examined
                // once, with other as the earlier part.
                foreach (int other in active)
                {
                    // With a second set, only pairs with one part from each set pass, in either
                    // orientation; a part present in both sets can pair with any part from either
                    // set.
                    if (secondSet != null && !(first.Contains(other) && second.Contains(current)) && !(second.Contains(other) && first.Contains(current)))
                    {
                        continue;
                    }
                    PartBounds otherBounds = mesh.Bounds[other];
                    // Same overlap rule as the X sweep, applied to Y and Z: a gap, or an overlap
                    // shorter than tol, rejects the pair.
                    if (otherBounds.MaxY < currentBounds.MinY + tol || currentBounds.MaxY < otherBounds.MinY + tol
                        || otherBounds.MaxZ < currentBounds.MinZ + tol || currentBounds.MaxZ < otherBounds.MinZ + tol)
                    {
                        continue;
                    }
                    if (sameNameOnly && otherBounds.Name != currentBounds.Name) continue;
                    // Pairs whose bounds records share both PartIndex and FirstKey are never
                    // reported.
                    if (otherBounds.PartIndex == currentBounds.PartIndex && otherBounds.FirstKey == currentBounds.FirstKey) continue;
                    GroupKind? kind = ClassifyPair(mesh, vertices, other, current, tol);
                    if (kind != null)
                    {
                        // FirstIndex and SecondIndex carry the two part numbers here, and Tolerance
                        // carries the overlap estimate, fixed at 100 for duplicates.
                        results.Add(new CheckPair
                        {
                            FirstIndex = other,
                            SecondIndex = current,
                            Kind = kind.Value,
                            Tolerance = kind.Value == GroupKind.Secondary ? 100.0 : EstimateOverlapPercent(mesh, vertices, other, current)
                        });
                        if (results.Count >= MaxResultCount) return results;
                    }
                }
                // The current part joins the active list only after its comparisons, so it is
                // never paired with itself.
                active.Add(current);
            }
            return results;
        }

        // Precompute float triangle vertices once per model so all pair kernels avoid double conversion.
        private static float[] GetVertexArray(MeshModel mesh)
        {
            return vertexCache.GetValue(mesh, (MeshModel model) =>
            {
                // One float triple per record: records are 20 bytes apart and only the first 12
                // bytes, three singles, are read. Triangle indices later multiply by 3 to address
                // this array.
                float[] result = new float[model.FaceCount * 3];
                for (int i = 0; i < model.FaceCount; i++)
                {
                    long offset = i * 20L;
                    result[i * 3] = model.Vertices.ReadSingle(offset);
                    result[i * 3 + 1] = model.Vertices.ReadSingle(offset + 4L);
                    result[i * 3 + 2] = model.Vertices.ReadSingle(offset + 8L);
                }
                return result;
            });
        }

        /// <summary>
        /// Returns Secondary for duplicates, Primary for crossing surfaces or a sampled point of
        /// one part inside the other, PrimaryAlt for one part wholly enclosed, or null. The tests
        /// run in that order, so the first match decides the kind.
        /// </summary>
        private static GroupKind? ClassifyPair(MeshModel mesh, float[] vertices, int firstPart, int secondPart, float tol)
        {
            PartBounds firstBounds = mesh.Bounds[firstPart];
            PartBounds secondBounds = mesh.Bounds[secondPart];
            // Duplicate test: same name and all six bounds within tol of each other, e.g. tol 0.01
            // accepts MinX 1.000 against 1.008.
            if (firstBounds.Name == secondBounds.Name
                && Math.Abs(firstBounds.MinX - secondBounds.MinX) <= tol && Math.Abs(firstBounds.MinY - secondBounds.MinY) <= tol && Math.Abs(firstBounds.MinZ - secondBounds.MinZ) <= tol
                && Math.Abs(firstBounds.MaxX - secondBounds.MaxX) <= tol && Math.Abs(firstBounds.MaxY - secondBounds.MaxY) <= tol && Math.Abs(firstBounds.MaxZ - secondBounds.MaxZ) <= tol)
            {
                return GroupKind.Secondary;
            }
            // The exact tests only look at the region both bounds share, widened by tol on each
            // side, so triangles away from that region are never tested.
            float minX = Math.Max(firstBounds.MinX, secondBounds.MinX) - tol;
            float minY = Math.Max(firstBounds.MinY, secondBounds.MinY) - tol;
            float minZ = Math.Max(firstBounds.MinZ, secondBounds.MinZ) - tol;
            float maxX = Math.Min(firstBounds.MaxX, secondBounds.MaxX) + tol;
            float maxY = Math.Min(firstBounds.MaxY, secondBounds.MaxY) + tol;
            float maxZ = Math.Min(firstBounds.MaxZ, secondBounds.MaxZ) + tol;

            List<int> firstTriangles = CollectTrianglesInBox(mesh, vertices, firstPart, minX, minY, minZ, maxX, maxY, maxZ);
            List<int> secondTriangles = CollectTrianglesInBox(mesh, vertices, secondPart, minX, minY, minZ, maxX, maxY, maxZ);
            if (firstTriangles.Count > 0 && secondTriangles.Count > 0 && AnyTrianglesIntersect(vertices, mesh.Triangles, firstTriangles, secondTriangles, tol, minX, minY, minZ, maxX, maxY, maxZ)) return GroupKind.Primary; // actual triangle crossing

            // Containment is tried both ways; the inner bounds must sit at least tol inside the
            // outer ones and one inner vertex must pass the ray-parity test.
            if (IsStrictlyInside(firstBounds, secondBounds, tol) && IsPartInside(mesh, vertices, firstPart, secondPart)) return GroupKind.PrimaryAlt;
            if (IsStrictlyInside(secondBounds, firstBounds, tol) && IsPartInside(mesh, vertices, secondPart, firstPart)) return GroupKind.PrimaryAlt;
            // Catches overlaps the crossing test rejected: points on either part's triangles near
            // the overlap are tested against the other part's volume.
            if (HasInteriorSample(mesh, vertices, firstTriangles, secondPart, secondTriangles, tol) || HasInteriorSample(mesh, vertices, secondTriangles, firstPart, firstTriangles, tol)) return GroupKind.Primary;

            return null;
        }

        /// <summary>
        /// Points within tol of part's bounding-box faces, or within tol of any of partTriangles,
        /// are ignored, so surfaces that only touch do not count as overlap.
        /// </summary>
        private static bool HasInteriorSample(MeshModel mesh, float[] vertices, List<int> triangles, int part, List<int> partTriangles, float tol)
        {
            if (triangles.Count == 0 || mesh.GroupCounts[part] == 0) return false;
            PartBounds bounds = mesh.Bounds[part];
            // The stride bounds the work: 40 triangles give step 1 and all 40 are sampled, while
            // 100 give step 3 and 34 are sampled; at most 63 are ever sampled.
            int step = Math.Max(1, triangles.Count / 32);
            var samples = new Vector3D[4];
            for (int i = 0; i < triangles.Count; i += step)
            {
                int triangle = triangles[i];
                Vector3D v0 = GetVertex(vertices, mesh.Triangles, triangle, 0), v1 = GetVertex(vertices, mesh.Triangles, triangle, 1), v2 = GetVertex(vertices, mesh.Triangles, triangle, 2);
                // Four points per triangle: the centroid and the midpoints between the centroid
                // and each corner.
                Vector3D center = (v0 + v1 + v2) * (1.0 / 3);
                samples[0] = center;
                samples[1] = (center + v0) * 0.5;
                samples[2] = (center + v1) * 0.5;
                samples[3] = (center + v2) * 0.5;
                foreach (Vector3D point in samples)
                {
                    if (point.X <= bounds.MinX + tol || point.X >= bounds.MaxX - tol || point.Y <= bounds.MinY + tol || point.Y >= bounds.MaxY - tol
                        || point.Z <= bounds.MinZ + tol || point.Z >= bounds.MaxZ - tol) continue;
                    // The nearness test runs before the full ray cast, which scans every triangle
                    // of part.
                    if (!IsNearAnyTriangle(vertices, mesh.Triangles, partTriangles, point, tol) && IsInsidePart(mesh, vertices, part, point)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Distances are compared squared against tol squared; with tol 0 the limit is 0 and the
        /// strict comparison never succeeds.
        /// </summary>
        private static bool IsNearAnyTriangle(float[] vertices, ChunkedUIntArray triangles, List<int> candidates, Vector3D point, float tol)
        {
            double limit = tol * (double)tol;
            foreach (int triangle in candidates)
            {
                GetTriangleBounds(vertices, triangles, triangle, out float minX, out float minY, out float minZ, out float maxX, out float maxY, out float maxZ);
                // A triangle whose bounds, widened by tol, do not contain point cannot be within
                // tol of it, so it is skipped before the exact distance is computed.
                if (point.X < minX - tol || point.X > maxX + tol || point.Y < minY - tol
                    || point.Y > maxY + tol || point.Z < minZ - tol || point.Z > maxZ + tol) continue;
                var offset = point - ClosestPointOnTriangle(point, GetVertex(vertices, triangles, triangle, 0), GetVertex(vertices, triangles, triangle, 1), GetVertex(vertices, triangles, triangle, 2));
                if (Vector3D.Dot(offset, offset) < limit) return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the nearest point by deciding which region point projects into: each corner, then
        /// each edge, otherwise the face interior. d1–d6 are point's offsets from each corner
        /// measured along the two edges.
        /// </summary>
        private static Vector3D ClosestPointOnTriangle(Vector3D point, Vector3D v0, Vector3D v1, Vector3D v2)
        {
            var edge1 = v1 - v0;
            var edge2 = v2 - v0;
            var fromV0 = point - v0;
            double d1 = Vector3D.Dot(edge1, fromV0), d2 = Vector3D.Dot(edge2, fromV0);
            // Both projections are non-positive, so point lies beyond v0 along both edges and v0
            // is nearest.
            if (d1 <= 0 && d2 <= 0)
            {
                return v0;
            }

            var fromV1 = point - v1;
            double d3 = Vector3D.Dot(edge1, fromV1), d4 = Vector3D.Dot(edge2, fromV1);
            if (d3 >= 0 && d4 <= d3)
            {
                return v1;
            }

            // vc is the unnormalised barycentric weight of v2. A non-positive value puts point
            // outside edge v0v1, and d1 and d3 place it between that edge's ends.
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                // d1/(d1-d3) is the fraction along edge1: d1 2 and d3 -6 give 0.25.
                return v0 + edge1 * (d1 / (d1 - d3));
            }

            var fromV2 = point - v2;
            double d5 = Vector3D.Dot(edge1, fromV2), d6 = Vector3D.Dot(edge2, fromV2);
            if (d6 >= 0 && d5 <= d6)
            {
                return v2;
            }

            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                return v0 + edge2 * (d2 / (d2 - d6));
            }

            // Region of edge v1v2, parameterised by how far point projects past v1 towards v2.
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            {
                return v1 + (v2 - v1) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            }

            // Inside the face: vb and vc, divided by their sum with va, are the barycentric
            // weights of v1 and v2.
            double denominator = 1.0 / (va + vb + vc);
            return v0 + edge1 * (vb * denominator) + edge2 * (vc * denominator);
        }

        /// <summary>
        /// Counts crossings of a ray from point with all of part's triangles; an odd count means
        /// inside, and a part with no triangles is outside.
        /// </summary>
        private static bool IsInsidePart(MeshModel mesh, float[] vertices, int part, Vector3D point)
        {
            var direction = new Vector3D(1.0, 0.000731, 0.000419);
            // The ray drifts 0.000731 in Y and 0.000419 in Z per unit of X, so the Y/Z window
            // grows by 0.001 per unit left to the part's MaxX. At 100 units away the margin is
            // about 0.1, which covers a drift of 0.073.
            double margin = Math.Max(0, mesh.Bounds[part].MaxX - point.X) * 0.001 + 1e-5;
            int hits = 0, start = mesh.GroupOffsets[part], count = mesh.GroupCounts[part];
            for (int triangle = start; triangle < start + count; triangle++)
            {
                GetTriangleBounds(vertices, mesh.Triangles, triangle, out float minX, out float minY, out float minZ, out float maxX, out float maxY, out float maxZ);
                // Triangles lying entirely at lower X than point, or outside the widened Y/Z
                // window around the ray, cannot be hit.
                if (maxX < point.X || maxY < point.Y - margin || minY > point.Y + margin || maxZ < point.Z - margin
                    || minZ > point.Z + margin) continue;
                if (RayHitsTriangle(point, direction, GetVertex(vertices, mesh.Triangles, triangle, 0), GetVertex(vertices, mesh.Triangles, triangle, 1), GetVertex(vertices, mesh.Triangles, triangle, 2))) hits++;
            }
            return (hits & 1) == 1;
        }

        /// <summary>
        /// Shared volume as a percentage of the larger part's volume, found by sampling the overlap
        /// of the two bounding boxes. The result is clamped to 0.1–100. The same 0.1 is returned
        /// when both volumes are near zero or the boxes share no volume.
        /// </summary>
        private static double EstimateOverlapPercent(MeshModel mesh, float[] vertices, int firstPart, int secondPart)
        {
            PartBounds firstBounds = mesh.Bounds[firstPart], secondBounds = mesh.Bounds[secondPart];
            double firstVolume = GetPartVolume(mesh, vertices, firstPart), secondVolume = GetPartVolume(mesh, vertices, secondPart);
            double largestVolume = Math.Max(firstVolume, secondVolume);
            if (largestVolume < 1e-9) return 0.1;
            double minX = Math.Max(firstBounds.MinX, secondBounds.MinX), minY = Math.Max(firstBounds.MinY, secondBounds.MinY), minZ = Math.Max(firstBounds.MinZ, secondBounds.MinZ);
            double maxX = Math.Min(firstBounds.MaxX, secondBounds.MaxX), maxY = Math.Min(firstBounds.MaxY, secondBounds.MaxY), maxZ = Math.Min(firstBounds.MaxZ, secondBounds.MaxZ);
            double boxVolume = Math.Max(0, maxX - minX) * Math.Max(0, maxY - minY) * Math.Max(0, maxZ - minZ);
            if (boxVolume <= 0) return 0.1;
            int inside = 0, total = 0;
            // 5 × 5 × 5 = 125 samples, each placed near the centre of its grid cell with a
            // slightly different offset per axis.
            for (int ix = 0; ix < 5; ix++)
            {
                for (int iy = 0; iy < 5; iy++)
                {
                    for (int iz = 0; iz < 5; iz++)
                    {
                        var sample = new Vector3D(minX + (maxX - minX) * (ix + .47) / 5,
                            minY + (maxY - minY) * (iy + .53) / 5, minZ + (maxZ - minZ) * (iz + .49) / 5);
                        total++;
                        if (IsInsidePart(mesh, vertices, firstPart, sample) && IsInsidePart(mesh, vertices, secondPart, sample)) inside++;
                    }
                }
            }
            // Worked example: a 2×2×2 box has volume 8. If 50 of 125 samples lie inside both parts
            // the shared volume is 3.2, and against a larger part of volume 16 the result is 20
            // percent.
            double percent = boxVolume * inside / total / largestVolume * 100.0;
            return Math.Max(0.1, Math.Min(100, percent));
        }

        /// <summary>
        /// Sums the signed tetrahedra that each triangle forms with the origin. The absolute value
        /// makes the result independent of winding direction.
        /// </summary>
        private static double GetPartVolume(MeshModel mesh, float[] vertices, int part)
        {
            // The array is shared by all callers for a model; locking it keeps concurrent callers
            // from racing on the same entry.
            var cache = volumeCache.GetValue(mesh, (MeshModel model) => Enumerable.Repeat(-1.0, model.Bounds.Count).ToArray());
            lock (cache)
            {
                if (cache[part] >= 0) return cache[part];
                double sum = 0;
                int start = mesh.GroupOffsets[part], count = mesh.GroupCounts[part];
                for (int triangle = start; triangle < start + count; triangle++)
                {
                    Vector3D v0 = GetVertex(vertices, mesh.Triangles, triangle, 0), v1 = GetVertex(vertices, mesh.Triangles, triangle, 1), v2 = GetVertex(vertices, mesh.Triangles, triangle, 2);
                    // The triple product v0 · (v1 × v2) is six times the signed volume of the
                    // tetrahedron origin–v0–v1–v2.
                    sum += Vector3D.Dot(v0, Vector3D.Cross(v1, v2));
                }
                cache[part] = Math.Abs(sum) / 6.0;
                return cache[part];
            }
        }

        /// <summary>
        /// True when inner's box sits at least margin inside outer's box on all six sides.
        /// </summary>
        private static bool IsStrictlyInside(PartBounds inner, PartBounds outer, float margin) =>
            inner.MinX >= outer.MinX + margin && inner.MinY >= outer.MinY + margin && inner.MinZ >= outer.MinZ + margin
            && inner.MaxX <= outer.MaxX - margin && inner.MaxY <= outer.MaxY - margin && inner.MaxZ <= outer.MaxZ - margin;

        // Cheap envelope rejection before any per-triangle work.
        private static List<int> CollectTrianglesInBox(MeshModel mesh, float[] vertices, int part, float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            var result = new List<int>();
            int start = mesh.GroupOffsets[part], count = mesh.GroupCounts[part];
            ChunkedUIntArray triangles = mesh.Triangles;
            for (int triangle = start; triangle < start + count; triangle++)
            {
                int i0 = (int)triangles[triangle * 3] * 3, i1 = (int)triangles[triangle * 3 + 1] * 3, i2 = (int)triangles[triangle * 3 + 2] * 3;
                if (Math.Max(vertices[i0], Math.Max(vertices[i1], vertices[i2])) < minX || Math.Min(vertices[i0], Math.Min(vertices[i1], vertices[i2])) > maxX
                    || Math.Max(vertices[i0 + 1], Math.Max(vertices[i1 + 1], vertices[i2 + 1])) < minY
                    || Math.Min(vertices[i0 + 1], Math.Min(vertices[i1 + 1], vertices[i2 + 1])) > maxY
                    || Math.Max(vertices[i0 + 2], Math.Max(vertices[i1 + 2], vertices[i2 + 2])) < minZ
                    || Math.Min(vertices[i0 + 2], Math.Min(vertices[i1 + 2], vertices[i2 + 2])) > maxZ) continue;
                result.Add(triangle);
            }
            return result;
        }

        // Compare a small query set against a temporary spatial hash of the other selection.
        private static bool AnyTrianglesIntersect(float[] vertices, ChunkedUIntArray triangles, List<int> queries, List<int> candidates, float tol, float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            // At most 40 000 pair tests, for example 200 × 200, are run by brute force.
            if ((long)queries.Count * candidates.Count <= 40_000)
            {
                foreach (int query in queries)
                {
                    foreach (int candidate in candidates)
                    {
                        if (TrianglesIntersect(vertices, triangles, query, candidate, tol)) return true;
                    }
                }
                return false;
            }

            // Aims at about four candidates per cell: 4 000 candidates give the cube root of 1
            // 000, so 10 cells per axis; the count is capped at 48 per axis.
            int cells = Math.Max(1, Math.Min(48, (int)Math.Ceiling(Math.Pow(candidates.Count / 4.0, 1.0 / 3.0))));
            // A minimum cell size keeps a flat box from producing zero-width cells and a division
            // by zero in cellOf.
            float cellX = Math.Max(1e-4f, (maxX - minX) / cells), cellY = Math.Max(1e-4f, (maxY - minY) / cells),
                cellZ = Math.Max(1e-4f, (maxZ - minZ) / cells);
            var grid = new Dictionary<int, List<int>>();
            // Clamping maps coordinates outside the box into the edge cells, so triangles
            // extending past the box still get a bucket.
            Func<float, float, float, int> cellOf = (value, origin, size) => Math.Max(0, Math.Min(cells - 1, (int)((value - origin) / size)));
            foreach (int candidate in candidates)
            {
                GetTriangleBounds(vertices, triangles, candidate, out float lowX, out float lowY, out float lowZ, out float highX, out float highY, out float highZ);
                for (int x = cellOf(lowX, minX, cellX); x <= cellOf(highX, minX, cellX); x++)
                {
                    for (int y = cellOf(lowY, minY, cellY); y <= cellOf(highY, minY, cellY); y++)
                    {
                        for (int z = cellOf(lowZ, minZ, cellZ); z <= cellOf(highZ, minZ, cellZ); z++)
                        {
                            // Flattened cell key; with at most 48 cells per axis it stays below
                            // 48³ = 110 592.
                            int key = (x * cells + y) * cells + z;
                            if (!grid.TryGetValue(key, out List<int> bucket)) grid[key] = bucket = new List<int>();
                            bucket.Add(candidate);
                        }
                    }
                }
            }

            // A candidate spanning several cells can share more than one bucket with a query;
            // tested records each query–candidate pair so it is checked only once.
            var tested = new HashSet<long>();
            foreach (int query in queries)
            {
                GetTriangleBounds(vertices, triangles, query, out float lowX, out float lowY, out float lowZ, out float highX, out float highY, out float highZ);
                for (int x = cellOf(lowX, minX, cellX); x <= cellOf(highX, minX, cellX); x++)
                {
                    for (int y = cellOf(lowY, minY, cellY); y <= cellOf(highY, minY, cellY); y++)
                    {
                        for (int z = cellOf(lowZ, minZ, cellZ); z <= cellOf(highZ, minZ, cellZ); z++)
                        {
                            if (!grid.TryGetValue((x * cells + y) * cells + z, out List<int> bucket)) continue;
                            foreach (int candidate in bucket)
                            {
                                // Packs the pair into one long; the uint cast stops the candidate
                                // from sign-extending into the query's half.
                                if (tested.Add((long)query << 32 | (uint)candidate) && TrianglesIntersect(vertices, triangles, query, candidate, tol)) return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        private static void GetTriangleBounds(float[] vertices, ChunkedUIntArray triangles, int triangle, out float minX, out float minY, out float minZ, out float maxX, out float maxY, out float maxZ)
        {
            int i0 = (int)triangles[triangle * 3] * 3, i1 = (int)triangles[triangle * 3 + 1] * 3, i2 = (int)triangles[triangle * 3 + 2] * 3;
            minX = Math.Min(vertices[i0], Math.Min(vertices[i1], vertices[i2]));
            maxX = Math.Max(vertices[i0], Math.Max(vertices[i1], vertices[i2]));
            minY = Math.Min(vertices[i0 + 1], Math.Min(vertices[i1 + 1], vertices[i2 + 1]));
            maxY = Math.Max(vertices[i0 + 1], Math.Max(vertices[i1 + 1], vertices[i2 + 1]));
            minZ = Math.Min(vertices[i0 + 2], Math.Min(vertices[i1 + 2], vertices[i2 + 2]));
            maxZ = Math.Max(vertices[i0 + 2], Math.Max(vertices[i1 + 2], vertices[i2 + 2]));
        }

        /// <summary>
        /// Reports a crossing only when each triangle passes more than tol through the other's
        /// plane and their segments along the planes' intersection line overlap by more than tol.
        /// Degenerate triangles, parallel triangles and triangles that only touch return false.
        /// </summary>
        private static bool TrianglesIntersect(float[] vertices, ChunkedUIntArray triangles, int first, int second, float tol)
        {
            Vector3D a0 = GetVertex(vertices, triangles, first, 0), a1 = GetVertex(vertices, triangles, first, 1), a2 = GetVertex(vertices, triangles, first, 2);
            Vector3D b0 = GetVertex(vertices, triangles, second, 0), b1 = GetVertex(vertices, triangles, second, 1), b2 = GetVertex(vertices, triangles, second, 2);
            Vector3D firstNormal = Vector3D.Cross(a1 - a0, a2 - a0), secondNormal = Vector3D.Cross(b1 - b0, b2 - b0);
            double firstLength = firstNormal.Len, secondLength = secondNormal.Len;
            if (firstLength < 1e-12 || secondLength < 1e-12) return false;
            firstNormal *= 1.0 / firstLength;
            secondNormal *= 1.0 / secondLength;

            double sb0 = Vector3D.Dot(firstNormal, b0 - a0), sb1 = Vector3D.Dot(firstNormal, b1 - a0), sb2 = Vector3D.Dot(firstNormal, b2 - a0);
            // b needs one corner more than tol above a's plane and one more than tol below it;
            // otherwise it at most touches that plane.
            if (Math.Max(sb0, Math.Max(sb1, sb2)) <= tol || Math.Min(sb0, Math.Min(sb1, sb2)) >= -tol) return false;
            double sa0 = Vector3D.Dot(secondNormal, a0 - b0), sa1 = Vector3D.Dot(secondNormal, a1 - b0), sa2 = Vector3D.Dot(secondNormal, a2 - b0);
            if (Math.Max(sa0, Math.Max(sa1, sa2)) <= tol || Math.Min(sa0, Math.Min(sa1, sa2)) >= -tol) return false;

            // axis runs along the line where the two planes meet; its length is the sine of the
            // angle between the unit normals.
            Vector3D axis = Vector3D.Cross(firstNormal, secondNormal);
            if (axis.Len < 1e-9) return false;
            // Each triangle's crossing segment is projected onto axis, using the other plane's
            // signed distances to find where its edges cross.
            ComputeInterval(Vector3D.Dot(axis, a0), Vector3D.Dot(axis, a1), Vector3D.Dot(axis, a2), sa0, sa1, sa2, out double firstMin, out double firstMax);
            ComputeInterval(Vector3D.Dot(axis, b0), Vector3D.Dot(axis, b1), Vector3D.Dot(axis, b2), sb0, sb1, sb2, out double secondMin, out double secondMax);
            // Projections onto the unnormalised axis are scaled by axis.Len, so the tolerance is
            // scaled the same way.
            return Math.Min(firstMax, secondMax) - Math.Max(firstMin, secondMin) > tol * axis.Len;
        }

        /// <summary>
        /// Gives the range along the axis covered by the points where the triangle's edges cross
        /// the other plane; if no edge crosses, the range collapses to 0–0.
        /// </summary>
        private static void ComputeInterval(double p0, double p1, double p2, double d0, double d1, double d2, out double min, out double max)
        {
            Interval interval;
            interval.Min = double.MaxValue;
            interval.Max = double.MinValue;
            AddCrossing(p0, p1, d0, d1, ref interval);
            AddCrossing(p1, p2, d1, d2, ref interval);
            AddCrossing(p2, p0, d2, d0, ref interval);
            if (interval.Min > interval.Max) interval.Min = interval.Max = 0;
            min = interval.Min;
            max = interval.Max;
        }

        /// <summary>
        /// Triangles holds three vertex indices per triangle, and each index is scaled by 3 to
        /// address the float array.
        /// </summary>
        private static Vector3D GetVertex(float[] vertices, ChunkedUIntArray triangles, int triangle, int corner)
        {
            int index = (int)triangles[triangle * 3 + corner] * 3;
            return new Vector3D(vertices[index], vertices[index + 1], vertices[index + 2]);
        }

        /// <summary>
        /// Tests a single vertex of inner, the first corner of its first triangle, against outer by
        /// ray parity over all of outer's triangles, with no bounds filter. Returns false when
        /// inner has no triangles.
        /// </summary>
        private static bool IsPartInside(MeshModel mesh, float[] vertices, int inner, int outer)
        {
            if (mesh.GroupCounts[inner] == 0) return false;
            int index = (int)mesh.Triangles[mesh.GroupOffsets[inner] * 3] * 3;
            var origin = new Vector3D(vertices[index], vertices[index + 1], vertices[index + 2]);
            Vector3D direction = new Vector3D(0.5773, 0.5774, 0.5775);
            int hits = 0, start = mesh.GroupOffsets[outer];
            for (int count = mesh.GroupCounts[outer], triangle = start; triangle < start + count; triangle++)
            {
                if (RayHitsTriangle(origin, direction, GetVertex(vertices, mesh.Triangles, triangle, 0), GetVertex(vertices, mesh.Triangles, triangle, 1), GetVertex(vertices, mesh.Triangles, triangle, 2))) hits++;
            }
            return (hits & 1) == 1;
        }

        /// <summary>
        /// Solves for barycentric u, v and the ray distance using cross products; a near-zero
        /// determinant means the ray is parallel to the triangle's plane. A hit counts only if its
        /// distance exceeds 1e-9, so hits at the origin itself are not counted.
        /// </summary>
        private static bool RayHitsTriangle(Vector3D origin, Vector3D direction, Vector3D v0, Vector3D v1, Vector3D v2)
        {
            var edge1 = v1 - v0;
            var edge2 = v2 - v0;
            var p = Vector3D.Cross(direction, edge2);
            double determinant = Vector3D.Dot(edge1, p);
            if (Math.Abs(determinant) < 1e-12) return false;
            double inverse = 1 / determinant;
            var s = origin - v0;
            double u = inverse * Vector3D.Dot(s, p);
            if (u < 0 || u > 1) return false;
            var q = Vector3D.Cross(s, edge1);
            double v = inverse * Vector3D.Dot(direction, q);
            if (v < 0 || u + v > 1) return false;
            return inverse * Vector3D.Dot(edge2, q) > 1e-9;
        }

        private static void AddCrossing(double p0, double p1, double d0, double d1, ref Interval interval)
        {
            // An edge crosses when its end distances differ in sign, with zero counted on the
            // non-positive side. t interpolates the projection at the zero crossing: p0 2, p1 6,
            // d0 1 and d1 -3 give t 3.
            if (!(d0 > 0 ? d1 <= 0 : d1 > 0)) return;
            double t = p0 + (p1 - p0) * d0 / (d0 - d1);
            if (t < interval.Min) interval.Min = t;
            if (t > interval.Max) interval.Max = t;
        }

        /// <summary>
        /// Running minimum and maximum of the crossing projections, filled in by AddCrossing.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct Interval
        {
            public double Min, Max;
        }
    }
}
