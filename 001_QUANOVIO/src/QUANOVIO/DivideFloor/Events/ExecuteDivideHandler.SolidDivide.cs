/*
 * Splits one Revit floor into separate new floors, one for each cutting solid that overlaps it,
 * plus one for whatever is left over, and then deletes the original. The floor's largest solid
 * gives its top height and thickness, and a rebuilt slab solid is cut step by step: each cutting
 * solid is intersected to get a block, then subtracted from the remainder. Each block, and then
 * the remainder, goes to the context's DivideSolid, which fills the shared state with created
 * element ids and outline loops. Only after new floors exist is the original deleted, in its own
 * transaction; if that fails, the new floors are removed again. The method returns 1 when the
 * split is done, 0 when there was nothing to split, and -1 on any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.DivideFloor.Events
{
    public partial class ExecuteDivideHandler : IExternalEventHandler
    {
        private int DivideFloor(Document doc, Floor floor, List<Solid> cuttingSolids, List<CsvRecord> divisionResults = null, bool forceCreateWithoutJoin = false, ElementId sourceFloorId = null, Dictionary<ElementId, List<ElementId>> idrElementIdMap = null)
        {
            // The state is passed by ref to DivideSolid further down, so the ids and loops it
            // records there are visible in this method.
            DivideState state = default;
            var context = new DivideContext();
            context.RevitDocument = doc;
            context.Handler = this;
            context.hostFloor = floor;
            context.SourceName = floor.Id.ToString();
            string floorIdString = context.SourceName;
            // Called before any geometry work on this floor, so any cached values used later, such
            // as the loop areas, are computed for this floor.
            ClearCaches();
            try
            {
                var options = new Options
                {
                    ComputeReferences = false,
                    DetailLevel = ViewDetailLevel.Fine
                };

                GeometryElement geometry = floor.get_Geometry(options);
                Solid floorSolid = FindLargestSolid(geometry);

                // A missing solid, or one of almost no volume, cannot be cut, so the floor is left
                // as it is and reported as a failure.
                if (floorSolid == null || floorSolid.Volume < 0.000000001)
                {
                    WriteLog($"{floorIdString}: 楼板实体无效，跳过");
                    return -1;
                }

                state.SelectedFloorType = floor.FloorType;
                state.TargetLevel = doc.GetElement(floor.LevelId) as Level;
                // A floor whose level cannot be resolved is not split; the log line marks its
                // heights as unspecified.
                if (state.TargetLevel == null)
                {
                    WriteLog($"{floorIdString}开始划分（楼板标高: 未指定，楼板顶标高: 未指定，楼板标高偏移: 未指定）");
                    return -1;
                }
                // A missing offset parameter counts as zero.
                state.Offset = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0;

                var solidBbox = floorSolid.GetBoundingBox();
                // MinArea holds the top Z of the solid and Tolerance holds its thickness, top
                // minus bottom; for example, top 10.0 and bottom 9.5 give a thickness of 0.5.
                state.MinArea = solidBbox.Max.Z;
                double floorBottom = solidBbox.Min.Z;
                state.Tolerance = state.MinArea - floorBottom;

                WriteLog($"{floorIdString}开始划分（楼板标高: {state.TargetLevel.Elevation:F2}mm，楼板标高偏移: {state.Offset:F2}mm，楼板顶标高: {state.MinArea:F2}mm，楼板厚度: {state.Tolerance:F2}mm）");

                // The outer loop and the hole loops are taken at the top height, so the rebuilt
                // solids line up with the real floor top.
                var (outerOriginal, innerOriginal) = this.ResolveOuterAndHoles(floor, state.MinArea);
                CurveLoop outerLoop = outerOriginal;
                state.OpeningLoops = innerOriginal;

                WriteLog($"{floorIdString}轮廓提取成功: {outerLoop != null}（内轮廓线: {state.OpeningLoops.Count}个）");

                bool preferEfficientCut = false;
                Solid floorCutSolid = null;
                Solid fallbackSolid = null;
                if (outerLoop != null)
                {
                    // The hole-free solid is always built from the outer loop. It serves as the
                    // cut source when there are no holes, and later to rebuild the remainder.
                    fallbackSolid = CreateFloorSolid(outerLoop, state.MinArea, state.Tolerance, null);

                    if (state.OpeningLoops.Count > 0)
                    {
                        floorCutSolid = CreateFloorSolid(outerLoop, state.MinArea, state.Tolerance, state.OpeningLoops);
                        // The solid with holes is preferred only when the holes remove at least 1%
                        // of the volume; for example, 9.5 against a hole-free 10.0 is below 9.9,
                        // so it qualifies. Otherwise the holes are treated as negligible.
                        if (floorCutSolid != null && fallbackSolid != null && floorCutSolid.Volume < fallbackSolid.Volume * 0.99)
                        {
                            preferEfficientCut = !forceCreateWithoutJoin;
                        }
                        else
                        {
                            floorCutSolid ??= fallbackSolid;
                        }
                    }
                    else
                    {
                        floorCutSolid = fallbackSolid;
                    }
                }

                if (floorCutSolid != null)
                    WriteLog($"{floorIdString}创建高效切割实体成功，体积: {floorCutSolid.Volume:F6}");
                else
                    WriteLog($"{floorIdString}无法创建高效切割实体，使用原始实体切割");

                List<Solid> separatedBlocks = new List<Solid>();
                // When no rebuilt solid exists, the original floor solid is cut instead.
                Solid remaining = floorCutSolid ?? floorSolid;
                int cuttingCount = 0;
                var floorBbox = floor.get_BoundingBox(null);

                foreach (var cuttingSolid in cuttingSolids)
                {
                    cuttingCount++;

                    // Once the remainder is used up, any cutting solids not yet visited are never
                    // looked at.
                    if (remaining == null || remaining.Volume < 0.000000001)
                    {
                        break;
                    }

                    // This is a cheap overlap test before the costly Boolean operations. The eight
                    // corners of the cutting box are moved through its transform to get
                    // model-space extents. Those extents are compared with the floor's box, using
                    // a margin of 0.01 on each side.
                    if (floorBbox != null)
                    {
                        BoundingBoxXYZ cutBox = cuttingSolid.GetBoundingBox();
                        if (cutBox != null)
                        {
                            double minX = double.MaxValue;
                            double minY = double.MaxValue;
                            double minZ = double.MaxValue;
                            double maxX = double.MinValue;
                            double maxY = double.MinValue;
                            double maxZ = double.MinValue;
                            foreach (double x in new double[] { cutBox.Min.X, cutBox.Max.X })
                            {
                                foreach (double y in new double[] { cutBox.Min.Y, cutBox.Max.Y })
                                {
                                    foreach (double z in new double[] { cutBox.Min.Z, cutBox.Max.Z })
                                    {
                                        XYZ corner = cutBox.Transform.OfPoint(new XYZ(x, y, z));
                                        if (corner.X < minX) minX = corner.X;
                                        if (corner.X > maxX) maxX = corner.X;
                                        if (corner.Y < minY) minY = corner.Y;
                                        if (corner.Y > maxY) maxY = corner.Y;
                                        if (corner.Z < minZ) minZ = corner.Z;
                                        if (corner.Z > maxZ) maxZ = corner.Z;
                                    }
                                }
                            }

                            if (floorBbox.Max.X + 0.01 < minX || floorBbox.Min.X - 0.01 > maxX ||
                                floorBbox.Max.Y + 0.01 < minY || floorBbox.Min.Y - 0.01 > maxY ||
                                floorBbox.Max.Z + 0.01 < minZ || floorBbox.Min.Z - 0.01 > maxZ)
                            {
                                WriteLog($"{floorIdString}采集体 #{cuttingCount} 与楼板包围盒不相交，跳过");
                                continue;
                            }
                        }
                    }

                    // A failed intersection is only logged, and the remainder stays unchanged for
                    // the next cutting solid.
                    Solid cuttingSeparatedBlock = TryBooleanOperation(remaining, cuttingSolid, BooleanOperationsType.Intersect);

                    if (cuttingSeparatedBlock == null)
                    {
                        WriteLog($"{floorIdString}采集体 #{cuttingCount} 布尔取交失败");
                    }
                    else
                    {
                        // Volume divided by thickness gives the plan area. For example, a volume
                        // of 0.005 with thickness 0.5 gives 0.01, which is below 0.02, so the
                        // block is skipped. When the thickness is at or below 1e-6, only the
                        // volume test applies.
                        double blockArea = state.Tolerance > 1e-6 ? cuttingSeparatedBlock.Volume / state.Tolerance : 0.0;

                        if (cuttingSeparatedBlock.Volume < 1e-9 || state.Tolerance > 1e-6 && blockArea < 0.02)
                        {
                            // The log converts the square-foot area to square metres.
                            WriteLog($"{floorIdString}采集体 #{cuttingCount} 分离块过小（体积={cuttingSeparatedBlock.Volume:F2}，面积={blockArea * 0.09290304:F2}m²），跳过");
                        }
                        else
                        {
                            WriteLog($"{floorIdString}采集体 #{cuttingCount} 分离块体积: {cuttingSeparatedBlock.Volume:F6}");

                            separatedBlocks.Add(cuttingSeparatedBlock);

                            // This point is reached before DivideSolid has run, so returning here
                            // leaves no new elements behind.
                            Solid remainingAfterCut = TryBooleanOperation(remaining, cuttingSolid, BooleanOperationsType.Difference);
                            if (remainingAfterCut == null)
                            {
                                WriteLog($"{floorIdString}采集体 #{cuttingCount} 布尔求差失败");
                                return -1;
                            }

                            // An empty difference sets the remainder to null, which stops
                            // the loop on the next pass. The block just added is still kept.
                            remaining = remainingAfterCut != null && remainingAfterCut.Volume > 1e-9 ? remainingAfterCut : null;

                            WriteLog($"{floorIdString}采集体 #{cuttingCount} 剩余体积: {(remaining != null ? remaining.Volume.ToString("F6") : "null")}");
                        }
                    }
                }

                // remainingVolumeTotal keeps the loop's remainder volume even if the remainder is
                // rebuilt below, and the 1% test further down uses that value.
                Solid remainingBlock = remaining != null && remaining.Volume > 0.000000001 ? remaining : null;
                double remainingVolumeTotal = remaining?.Volume ?? 0;

                // This branch is true only when the solid with openings was used. The remainder is
                // then rebuilt from the hole-free solid minus every block; a failed difference
                // gives up on this floor, and an empty one leaves no remainder.
                if (fallbackSolid != null && separatedBlocks.Count > 0 && floorCutSolid != fallbackSolid)
                {
                    Solid accumulatedSeparated = fallbackSolid;
                    foreach (var block in separatedBlocks)
                    {
                        var result = TryBooleanOperation(accumulatedSeparated, block, BooleanOperationsType.Difference);
                        if (result == null)
                        {
                            WriteLog($"{floorIdString}楼板轮廓线剪切布尔求差失败");
                            return -1;
                        }
                        accumulatedSeparated = result != null && result.Volume > 1e-9 ? result : null;
                        if (accumulatedSeparated == null)
                            break;
                    }

                    remainingBlock = accumulatedSeparated != null && accumulatedSeparated.Volume > 0.000000001 ? accumulatedSeparated : null;
                    WriteLog($"{floorIdString}楼板轮廓线剪切完成，剩余体积: {(remainingBlock != null ? remainingBlock.Volume.ToString("F6") : "null")}");
                }

                WriteLog($"{floorIdString}原始实体切割完成（分离块数: {separatedBlocks.Count}, 剩余实体: {(remainingBlock != null ? "有" : "无")}）");

                // No blocks means no cutting solid overlapped the floor, and one block with no
                // remainder means it covered the whole floor. In both cases the floor is left
                // untouched and 0 is returned.
                if (separatedBlocks.Count == 0)
                {
                    WriteLog($"{floorIdString}需要划分的区域似乎不包含楼板占地范围内的区域");
                    return 0;
                }
                else if (separatedBlocks.Count == 1 && remainingBlock == null)
                {
                    WriteLog($"{floorIdString}出回合：没有需要划分的户型范围（楼板实体大体全在一户或已为无分割范围新增的无）");
                    return 0;
                }

                if (remainingBlock != null)
                {
                    double originalVolume = (floorCutSolid ?? floorSolid).Volume;
                    // A remainder under 1% of the starting solid is dropped rather than made into
                    // a floor; for example, 0.05 out of 10.0 is 0.5%.
                    if (originalVolume > 1e-9 && remainingVolumeTotal / originalVolume < 0.01)
                    {
                        WriteLog($"{floorIdString}剩余实体体积过小（{remainingVolumeTotal:F4}/{originalVolume:F4}，占比 {remainingVolumeTotal / originalVolume:P2}），忽略");
                        remainingBlock = null;
                    }
                }

                // Both fields are reset before any DivideSolid call, so ids and loops from earlier
                // use of the state are not carried over.
                state.CreatedIds = new List<ElementId>();
                state.FloorLoops = null;
                List<CurveLoop> blockOuterLoops = new List<CurveLoop>();

                for (int blockIndex = 0; blockIndex < separatedBlocks.Count; blockIndex++)
                {
                    string blockType = $"分离块{blockIndex + 1}";
                    // The or-ed flag is true when either the solid with holes was preferred or
                    // creation without joins is forced.
                    context.DivideSolid(blockType, separatedBlocks[blockIndex], preferEfficientCut | forceCreateWithoutJoin, null, ref state);
                    if (state.FloorLoops != null && state.FloorLoops.Count > 0)
                    {
                        // Only the largest loop of each block, by cached area, is kept and passed
                        // along when the remainder is divided.
                        blockOuterLoops.Add(state.FloorLoops.OrderByDescending(GetCachedArea).First());
                    }
                }

                if (remainingBlock != null && remainingBlock.Volume > 0.000000001)
                {
                    context.DivideSolid("剩余实体", remainingBlock, preferEfficientCut | forceCreateWithoutJoin, blockOuterLoops, ref state);
                }

                WriteLog($"{floorIdString}创建新楼板数量: {state.CreatedIds.Count}");
                if (state.CreatedIds.Count > 0)
                {
                    var floorInfo = new FloorInfoReader();
                    // Created ids are grouped under sourceFloorId when one is given, otherwise
                    // under this floor's id. Repeated calls with the same key append to the same
                    // list.
                    ElementId groupKey = sourceFloorId ?? floor.Id;
                    if (idrElementIdMap != null)
                    {
                        if (!idrElementIdMap.ContainsKey(groupKey))
                        {
                            idrElementIdMap[groupKey] = new List<ElementId>();
                        }
                        idrElementIdMap[groupKey].AddRange(state.CreatedIds);
                    }

                    // The index, category and type name are read from the original floor here,
                    // before the transaction below deletes it. The new floors' info is also
                    // gathered in advance.
                    int elementIndex = GetIdValue(floor.Id);
                    floorInfo.DefaultCategory = floor.Category?.Name ?? "未知";
                    floorInfo.DefaultName = floor.FloorType?.Name ?? floor.Name ?? "未知";
                    var newFloorInfos = state.CreatedIds
                        .Select(context.GetFloor)
                        .Where(f => f != null)
                        .Select(floorInfo.GetFloorInfo)
                        .ToList();

                    WriteLog($"{floorIdString}删除原始楼板");

                    bool deleted = false;
                    // Deleting the original is the only step that makes the split final. It runs
                    // in its own transaction, and deleted is true only when the commit reports
                    // Committed.
                    using (var trans = new Transaction(doc, $"分割楼板_删除_{floorIdString}"))
                    {
                        try
                        {
                            trans.Start();
                            trans.SetFailureHandlingOptions(ConfigureFailureHandling(trans));

                            try
                            {
                                // Unpinning is attempted before deletion. A failure here is only
                                // logged, and deletion is still tried.
                                if (floor.Pinned)
                                {
                                    floor.Pinned = false;
                                    WriteLog($"{floorIdString}原始楼板已解除锁定");
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteLog($"{floorIdString}解除锁定失败: {ex.Message}");
                            }

                            try
                            {
                                // Geometry joins with other elements are broken first. Each unjoin
                                // that throws is ignored on its own, so one refusal does not stop
                                // the rest.
                                var joined = JoinGeometryUtils.GetJoinedElements(doc, floor);
                                foreach (var jid in joined)
                                {
                                    var other = doc.GetElement(jid);
                                    if (other == null) continue;
                                    try { JoinGeometryUtils.UnjoinGeometry(doc, floor, other); }
                                    catch { /* 个别类型不允许断开 */ }
                                }
                                if (joined.Count > 0)
                                    WriteLog($"{floorIdString}预删除断开几何连接（{joined.Count} 个）");
                            }
                            catch (Exception ex)
                            {
                                WriteLog($"{floorIdString}预删除 UnjoinGeometry 失败: {ex.Message}");
                            }

                            doc.Delete(floor.Id);

                            TransactionStatus status = trans.Commit();
                            WriteLog($"{floorIdString}原始楼板删除状态: {status}");
                            deleted = status == TransactionStatus.Committed;
                        }
                        catch (Exception ex)
                        {
                            WriteLog($"{floorIdString}原始楼板删除失败（异常: {ex.Message}）");
                            // After an exception the transaction may still be open, so it is
                            // rolled back and deleted stays false.
                            if (trans.GetStatus() == TransactionStatus.Started)
                            {
                                TxCheck.RollBackIfOpen(trans);
                            }
                        }
                    }

                    if (deleted)
                    {
                        WriteLog($"{floorIdString}分割完成");
                        // One record is written per new floor, and only when a result list was
                        // passed. Each record carries the original's index, category and type
                        // name, the per-floor values from FloorInfoReader, and the total count of
                        // new floors.
                        if (divisionResults != null && newFloorInfos.Count > 0)
                        {
                            foreach (var info in newFloorInfos)
                            {
                                var record = new CsvRecord();
                                record.ElementIndex = elementIndex;
                                record.primaryPath = floorInfo.DefaultCategory;
                                record.secondaryName = floorInfo.DefaultName;
                                record.secondaryIndex = info.Item1;
                                record.primaryName = info.Item2;
                                record.tertiaryName = info.Item3;
                                record.tertiaryIndex = newFloorInfos.Count;
                                divisionResults.Add(record);
                            }
                        }

                        return 1;
                    }

                    WriteLog($"{floorIdString}原始楼板删除失败，回滚新建的 {state.CreatedIds.Count} 个楼板");

                    // The original could not be deleted, so the new floors are removed to avoid
                    // duplicating the floor. Ids whose elements no longer exist are skipped. If
                    // this cleanup fails, its transaction is rolled back and the new floors stay;
                    // the method returns -1 either way.
                    using (Transaction undoTx = new Transaction(doc, $"分割失败_取消原生过滤_{floorIdString}"))
                    {
                        try
                        {
                            undoTx.Start();
                            foreach (ElementId createdId in state.CreatedIds)
                            {
                                if (doc.GetElement(createdId) != null)
                                {
                                    doc.Delete(createdId);
                                }
                            }
                            TxCheck.CommitOrThrow(undoTx);
                        }
                        catch
                        {
                            if (undoTx.GetStatus() == TransactionStatus.Started)
                            {
                                TxCheck.RollBackIfOpen(undoTx);
                            }
                        }
                    }
                    return -1;
                }

                // Reached when blocks existed but DivideSolid created no floors; the original
                // floor stays in place.
                return 0;
            }
            catch (Exception ex)
            {
                // Any unexpected exception ends this floor with -1. Its type, message and inner
                // message are logged, so the caller can continue with other floors.
                WriteLog($"{floorIdString}分割异常: {ex.GetType().Name}: {ex.Message}");
                if (ex.InnerException != null)
                {
                    WriteLog($"{floorIdString}内部异常: {ex.InnerException.Message}");
                }
                return -1;
            }
        }
    }
}
