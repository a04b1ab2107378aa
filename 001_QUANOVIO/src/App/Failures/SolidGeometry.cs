/*
 * Reads an element's geometry at medium detail and flattens nested geometry instances into one
 * list of solids, keeping only those with faces and a volume above a small threshold, optionally
 * moved by a transform. TotalVolume adds up the volumes of such a list. IntersectionVolume
 * compares two lists pair by pair with a Revit boolean intersection and falls back to the overlap
 * of the two bounding boxes when the boolean yields nothing. Each geometry read is guarded, so a
 * failure drops one solid or yields an empty list or zero instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace App.Failures
{
    /* 收集图元的实体几何（GeometryInstance 内部递归展开）,
     * 并计算实体体积与两组实体的相交体积。
     */
    internal static class SolidGeometry
    {
        /// <summary>
        /// Threshold in Revit internal units (cubic feet); solids and per-pair intersection volumes
        /// at or below it count as empty, which filters out degenerate slivers.
        /// </summary>
        private const double MinVolume = 1e-9; // 可接受的最小体积

        /* 收集某图元的几何实体列表。 */
        public static List<Solid> CollectSolids(
            Element element, // 图元
            Transform transform) // 施加于实体的变换
        {
            // The caller always gets a list, never null; an invalid element, missing geometry or a
            // read error all yield it empty.
            List<Solid> solids = new List<Solid>();
            if (element == null || !element.IsValidObject)
            {
                return solids;
            }
            try
            {
                // The solids found depend on these settings: no references, hidden objects
                // excluded, medium detail level.
                Options options = new Options();
                options.ComputeReferences = false;
                options.IncludeNonVisibleObjects = false;
                options.DetailLevel = ViewDetailLevel.Medium;
                GeometryElement geometry = element.get_Geometry(options);
                if (geometry == null)
                {
                    return solids;
                }
                // The private overload appends into this same list, including from nested
                // instances.
                CollectSolids(geometry, transform, solids);
            }
            catch
            {
                // 几何读取失败则返回空列表
            }
            return solids;
        }

        /* 扫描几何要素，收集实体。 */
        private static void CollectSolids(
            GeometryElement geometry, // 几何要素
            Transform transform, // 施加于实体的变换
            List<Solid> solids) // 收集列表
        {
            // Only Solid and GeometryInstance objects are handled; curves, points, meshes and
            // other geometry are passed over.
            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid;
                if (solid != null)
                {
                    // 只保留有面且体积 > 最小体积的实体
                    if (solid.Faces.Size == 0)
                    {
                        continue;
                    }
                    double volume;
                    try
                    {
                        // Reading Volume can throw on malformed solids, so such a solid is skipped
                        // rather than aborting the scan.
                        volume = solid.Volume;
                    }
                    catch
                    {
                        continue;
                    }
                    if (volume <= MinVolume)
                    {
                        continue;
                    }
                    // With no transform, or an identity one, the element's own solid is stored;
                    // otherwise a transformed copy is created and stored.
                    if (transform == null || transform.IsIdentity)
                    {
                        solids.Add(solid);
                    }
                    else
                    {
                        try
                        {
                            solids.Add(SolidUtils.CreateTransformed(solid, transform));
                        }
                        catch
                        {
                            // 变换失败则省略该实体
                        }
                    }
                    continue;
                }
                GeometryInstance instance = geometryObject as GeometryInstance;
                if (instance != null)
                {
                    // 取得该实例在宿主坐标系下的几何。
                    GeometryElement instanceGeometry = null;
                    try
                    {
                        // Instance geometry is already placed in the coordinates of the instance's
                        // owner, so the caller's transform is applied on top of it.
                        instanceGeometry = instance.GetInstanceGeometry();
                    }
                    catch
                    {
                        // 实例几何不可读时略过
                    }
                    if (instanceGeometry != null)
                    {
                        // Recursion passes the same transform and list down, so instances nested
                        // at any depth are flattened.
                        CollectSolids(instanceGeometry, transform, solids);
                    }
                }
            }
        }

        /* 计算实体列表的体积之和。 */
        public static double TotalVolume(
            List<Solid> solids) // 实体列表
        {
            // A null list gives 0; unlike IntersectionVolume, no minimum-volume filter applies
            // here.
            double total = 0;
            if (solids == null)
            {
                return 0;
            }
            foreach (Solid solid in solids)
            {
                try
                {
                    total += solid.Volume;
                }
                catch
                {
                    // 略过无法计算体积的实体
                }
            }
            return total;
        }

        /* 对两组实体逐对求交，累加相交体积；布尔求交失败时改用包围盒重叠体积。 */
        public static double IntersectionVolume(
            List<Solid> first, // 甲组
            List<Solid> second) // 乙组
        {
            double total = 0;
            if (first == null || second == null)
            {
                return total;
            }
            // Every solid of the first list meets every solid of the second, e.g. 3 and 4 solids
            // give 12 boolean operations.
            foreach (Solid a in first)
            {
                foreach (Solid b in second)
                {
                    double volume = 0; // 相交体积
                    bool solved = false; // 布尔求交是否成功
                    try
                    {
                        Solid intersection = BooleanOperationsUtils.ExecuteBooleanOperation(
                            a, b, BooleanOperationsType.Intersect);
                        // A null result leaves solved false and triggers the bounding-box
                        // fallback; an empty but valid result counts as solved and contributes 0.
                        if (intersection != null)
                        {
                            volume = intersection.Volume;
                            solved = true;
                        }
                    }
                    catch
                    {
                        solved = false;
                    }
                    if (!solved)
                    {
                        volume = BoundingBoxOverlapVolume(a, b);
                    }
                    // Only pair volumes above the threshold are added, so tiny numerical leftovers
                    // do not accumulate.
                    if (volume > MinVolume)
                    {
                        total += volume;
                    }
                }
            }
            return total;
        }

        /* 两实体包围盒的重叠体积。 */
        private static double BoundingBoxOverlapVolume(
            Solid a, // 甲实体
            Solid b) // 乙实体
        {
            try
            {
                BoundingBoxXYZ boxA = a.GetBoundingBox();
                BoundingBoxXYZ boxB = b.GetBoundingBox();
                if (boxA == null || boxB == null)
                {
                    return 0;
                }
                // 包围盒角点经盒变换到世界坐标后求交
                XYZ minA = boxA.Transform.OfPoint(boxA.Min);
                XYZ maxA = boxA.Transform.OfPoint(boxA.Max);
                XYZ minB = boxB.Transform.OfPoint(boxB.Min);
                XYZ maxB = boxB.Transform.OfPoint(boxB.Max);
                // Min and Max are taken per axis because after transformation the Min corner can
                // exceed the Max corner on some axis.
                double dx = OverlapLength(System.Math.Min(minA.X, maxA.X), System.Math.Max(minA.X, maxA.X),
                    System.Math.Min(minB.X, maxB.X), System.Math.Max(minB.X, maxB.X));
                double dy = OverlapLength(System.Math.Min(minA.Y, maxA.Y), System.Math.Max(minA.Y, maxA.Y),
                    System.Math.Min(minB.Y, maxB.Y), System.Math.Max(minB.Y, maxB.Y));
                double dz = OverlapLength(System.Math.Min(minA.Z, maxA.Z), System.Math.Max(minA.Z, maxA.Z),
                    System.Math.Min(minB.Z, maxB.Z), System.Math.Max(minB.Z, maxB.Z));
                // If any axis has no overlap the product is 0; e.g. boxes [0,2]³ and [1,3]³ give
                // 1×1×1 = 1.
                return dx * dy * dz;
            }
            catch
            {
                return 0;
            }
        }

        /* 单轴向的重叠长度。 */
        private static double OverlapLength(
            double minA, // 甲下界
            double maxA, // 甲上界
            double minB, // 乙下界
            double maxB) // 乙上界
        {
            // Example: A=[0,4], B=[3,10] gives low 3, high 4, length 1; intervals that only touch,
            // such as [0,3] and [3,5], give 0.
            double low = System.Math.Max(minA, minB);
            double high = System.Math.Min(maxA, maxB);
            if (high <= low)
            {
                return 0;
            }
            return high - low;
        }
    }
}
