/*
 * Moves the layer makeup of floor types, or of structural foundation types, between the Revit
 * document and CSV rows. On export, each matching FloorType's compound layers become LayerTypeRow
 * records, and boundary marker rows are placed around the core. WriteToCsv writes those rows with
 * a blank line between types, and ReadFromCsv parses them back, dropping blank and '#' lines.
 * ImportToDocument groups rows by type name and either rebuilds an existing type or duplicates a
 * base type. It then rebuilds the layer list, derives shell layer counts from where the boundary
 * rows sit, and applies the wrapping flags, all inside one transaction. The function and material
 * lookups turn text columns into Revit values and back, and thickness goes through the document's
 * length display unit in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using QUANOVIO.CsvPlus.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.CsvPlus.Services
{
    /// <summary>
    /// 바닥 유형의 복합 구조(레이어)를 CSV로 내보내고 가져온다.
    /// CSV의 유형명이 프로젝트에 없으면 기본 유형을 Duplicate하여 자동 생성한다.
    /// 코어 경계는 레이어 앞/뒤에 경계 행으로 기록된다.
    /// </summary>
    public static class FloorTypeCsvService
    {
        /// <summary>
        /// Category label written on export for any category other than structural foundation, and
        /// the default label passed to FromCsvLine on read.
        /// </summary>
        private const string ElementCategory = "Floor";

        /// <summary>
        /// Labels written to the Function column on export; a function missing from this table is
        /// written as its enum name by FuncToString.
        /// </summary>
        private static readonly Dictionary<MaterialFunctionAssignment, string> FuncToKo = new Dictionary<MaterialFunctionAssignment, string>
        {
            [MaterialFunctionAssignment.Structure]          = "구조",
            [MaterialFunctionAssignment.Substrate]          = "바닥밑바탕",
            [MaterialFunctionAssignment.Insulation]         = "단열재",
            [MaterialFunctionAssignment.Finish1]            = "마감1",
            [MaterialFunctionAssignment.Finish2]            = "마감2",
            [MaterialFunctionAssignment.Membrane]           = "외복재",
            [MaterialFunctionAssignment.StructuralDeck]     = "바닥데크"
        };

        /// <summary>
        /// Reverse lookup, matched without regard to case, in which several aliases map to the same
        /// function; an aliased label read on import is written back as the single label from
        /// FuncToKo on the next export.
        /// </summary>
        private static readonly Dictionary<string, MaterialFunctionAssignment> KoToFunc = new Dictionary<string, MaterialFunctionAssignment>(StringComparer.OrdinalIgnoreCase)
        {
            ["구조"]       = MaterialFunctionAssignment.Structure,
            ["바닥밑바탕"] = MaterialFunctionAssignment.Substrate,
            ["단열재"]     = MaterialFunctionAssignment.Insulation,
            ["단열"]       = MaterialFunctionAssignment.Insulation,
            ["복사단열"]   = MaterialFunctionAssignment.Insulation,
            ["마감1"]      = MaterialFunctionAssignment.Finish1,
            ["마감2"]      = MaterialFunctionAssignment.Finish2,
            ["외복재"]     = MaterialFunctionAssignment.Membrane,
            ["복사열마감"] = MaterialFunctionAssignment.Membrane,
            ["바닥데크"]   = MaterialFunctionAssignment.StructuralDeck
        };

        private static string FuncToString(MaterialFunctionAssignment f)
        {
            return FuncToKo.TryGetValue(f, out var ko) ? ko : f.ToString();
        }

        /// <summary>
        /// The text is trimmed, then matched against the label table, then against enum names, so
        /// both exported forms are read back.
        /// </summary>
        private static MaterialFunctionAssignment FuncFromString(string s)
        {
            if (KoToFunc.TryGetValue(s.Trim(), out var k)) return k;
            if (Enum.TryParse<MaterialFunctionAssignment>(s.Trim(), out var e)) return e;
            // Any unrecognised text, such as "Foo", silently becomes a structure layer, with no
            // warning added.
            return MaterialFunctionAssignment.Structure;
        }

        /// <summary>
        /// 지정 카테고리(기본: 바닥)의 모든 바닥 유형 레이어를 CSV용 레코드로 추출
        /// </summary>
        public static List<LayerTypeRow> ExportFromDocument(Document doc, out List<string> skipped, BuiltInCategory floorCat = BuiltInCategory.OST_Floors)
        {
            // Only the structural foundation category is labelled "Foundation"; every other
            // category gets "Floor".
            var elementCategory = floorCat == BuiltInCategory.OST_StructuralFoundation ? "Foundation" : ElementCategory;
            var floorCatId = new ElementId(floorCat);
            var rows = new List<LayerTypeRow>();
            skipped = new List<string>();

            // Sorting by name keeps each type's rows together, and WriteToCsv depends on that to
            // place its blank-line separators.
            var floorTypes = new FilteredElementCollector(doc).OfClass(typeof(FloorType))
                .Cast<FloorType>()
                .Where(f => f.Category != null && f.Category.Id == floorCatId)
                .OrderBy(f => f.Name)
                .ToList();

            foreach (var floorType in floorTypes)
            {
                try
                {
                    var compound = floorType.GetCompoundStructure();
                    // A type with no compound structure produces no rows and is reported in
                    // skipped with a message in both languages through Lang.T.
                    if (compound == null) { skipped.Add(Lang.T($"{floorType.Name}: 단일 구조(복합 구조 없음) — 건너뜀", $"{floorType.Name}: Single-layer (no compound structure) — skipped")); continue; }

                    // A boundary row goes before the first core layer and after the last one. For
                    // layers 0 to 4 with a core of 1 to 3, the output is L0, B, L1, L2, L3, B, L4,
                    // and each boundary row carries the index of the layer next to it.
                    var coreStart = compound.GetFirstCoreLayerIndex();
                    var coreEnd = compound.GetLastCoreLayerIndex();
                    var layers = compound.GetLayers();

                    for (var i = 0; i < layers.Count; i++)
                    {
                        var layer = layers[i];
                        var wrapping = compound.ParticipatesInWrapping(i);

                        if (i == coreStart)
                        {
                            rows.Add(LayerTypeRow.CoreBoundaryRow(floorType.Name, i, "바닥/소프테/벽 마감 경계", elementCategory, floorType.FamilyName));
                        }

                        rows.Add(new LayerTypeRow
                        {
                            TypeName = floorType.Name,
                            LayerIndex = i,
                            Function = FuncToString(layer.Function),
                            Material = GetMaterialName(doc, layer.MaterialId),
                            Thickness = UnitUtils.ConvertFromInternalUnits(layer.Width, GetLengthUnit(doc)),
                            IsWrapping = wrapping,
                            ElementCategory = elementCategory,
                            FamilyName = floorType.FamilyName
                        });

                        if (i == coreEnd)
                        {
                            rows.Add(LayerTypeRow.CoreBoundaryRow(floorType.Name, i, "마감면 경계 (사용자층)", elementCategory, floorType.FamilyName));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error on one type is recorded and the loop moves on; any rows already
                    // added for that type before the error stay in the result.
                    skipped.Add($"{floorType.Name}: {ex.Message}");
                }
            }

            return rows;
        }

        /// <summary>
        /// CSV 파일로 저장
        /// </summary>
        public static void WriteToCsv(string path, List<LayerTypeRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine(LayerTypeRow.Header);
            string lastType = null;
            foreach (var r in rows)
            {
                // A blank line is written whenever the type name changes from the previous row,
                // which separates types only if their rows are contiguous.
                if (lastType != null && lastType != r.TypeName)
                    sb.AppendLine();
                sb.AppendLine(r.ToCsvLine());
                lastType = r.TypeName;
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true)); // BOM for Excel
        }

        /// <summary>
        /// CSV 파일 읽기
        /// </summary>
        public static List<LayerTypeRow> ReadFromCsv(string path)
        {
            var rows = new List<LayerTypeRow>();
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                if (line.StartsWith("#")) continue; // 주석 줄 건너뛰기
                // Every row is parsed with "Floor" as the default category, and any line that
                // FromCsvLine returns null for is dropped.
                var row = LayerTypeRow.FromCsvLine(line, ElementCategory);
                if (row != null) rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// CSV 기반 바닥 유형 레이어 임포트
        /// CSV에 명시된 유형명이 프로젝트에 없으면 기본 유형을 Duplicate하여 자동 생성
        /// </summary>
        public static Tuple<int, List<string>, List<string>, List<string>> ImportToDocument(Document doc, List<LayerTypeRow> rows, bool overwriteExisting, BuiltInCategory floorCat = BuiltInCategory.OST_Floors)
        {
            var skipped = new List<string>();     // 건너뛴 유형 및 경고
            var created = new List<string>();     // 새로 생성한 유형
            var overwritten = new List<string>(); // 덮어쓴 유형
            var updatedCount = 0;

            var floorCatId = new ElementId(floorCat);
            // Types are keyed by exact, case-sensitive name, and that key is what CSV type names
            // are matched against.
            var allFloorTypes = new FilteredElementCollector(doc).OfClass(typeof(FloorType))
                .Cast<FloorType>()
                .Where(f => f.Category != null && f.Category.Id == floorCatId)
                .ToDictionary(f => f.Name, f => f);

            // The base type for duplication is the first type that has a compound structure, with
            // exceptions counted as none; if no type has one, any type is used.
            var baseType = allFloorTypes.Values.FirstOrDefault(f =>
                {
                    try { return f.GetCompoundStructure() != null; }
                    catch { return false; }
                })
                ?? allFloorTypes.Values.FirstOrDefault();

            if (baseType == null)
            {
                var cat = floorCat == BuiltInCategory.OST_StructuralFoundation ? Lang.T("벽", "Walls") : Lang.T("바닥", "Floors");
                skipped.Add(Lang.T($"프로젝트에 {cat} 유형이 없습니다.", $"No {cat} type found in the project."));
                // With no type of the category in the project, nothing is changed, and the count
                // returned is zero with only this message.
                return Tuple.Create(0, created, overwritten, skipped);
            }

            // All types are updated in one transaction; errors for each type are caught inside the
            // loop, so other types' changes still reach the commit.
            using (var trans = new Transaction(doc, "CSV 기반 바닥/벽 유형 레이어 업데이트"))
            {
                trans.Start();

                var grouped = rows.GroupBy(r => r.TypeName);
                foreach (var group in grouped)
                {
                    var typeName = group.Key;
                    // Boundary rows are left out of the layers, and the remaining rows are ordered
                    // by LayerIndex, which sets the new layer order.
                    var layerRows = group.Where(r => !r.IsCoreBoundary).OrderBy(r => r.LayerIndex).ToList();

                    FloorType targetType;
                    // An existing type is left alone unless overwriting is on. It is added to
                    // overwritten before its layers are checked, so it can appear in both
                    // overwritten and skipped.
                    if (allFloorTypes.TryGetValue(typeName, out var existing))
                    {
                        if (!overwriteExisting)
                        {
                            skipped.Add(Lang.T($"{typeName}: 이미 존재함 (건너뜀)", $"{typeName}: already exists (skipped)"));
                            continue;
                        }
                        // 덮어쓰기 모드: 기존 유형의 복합 구조를 CSV 내용으로 교체
                        targetType = existing;
                        overwritten.Add(typeName);
                    }
                    else
                    {
                        try
                        {
                            // A name not in the project is created by duplicating the base type,
                            // and its inherited layers are replaced below.
                            targetType = baseType.Duplicate(typeName) as FloorType;
                        }
                        catch (Exception ex)
                        {
                            skipped.Add(Lang.T($"{typeName}: 복제 실패 ({ex.Message})", $"{typeName}: duplicate failed ({ex.Message})"));
                            continue;
                        }
                    }

                    var newLayers = new List<CompoundStructureLayer>();
                    foreach (var lr in layerRows)
                    {
                        var func = FuncFromString(lr.Function);
                        // Material lookup is by exact name. A name that is not found and is not
                        // blank or a placeholder adds a warning, but the layer is still added with
                        // that id.
                        var matId = FindMaterialByName(doc, lr.Material);
                        if (matId == ElementId.InvalidElementId && !string.IsNullOrWhiteSpace(lr.Material) && lr.Material != "<Default>" && lr.Material != "<By Category>")
                            skipped.Add(Lang.T($"{typeName} → 레이어[{lr.LayerIndex}] 재료를 찾지 못함: '{lr.Material}' (<By Category> 처리)", $"{typeName} → Layer[{lr.LayerIndex}] material not found: '{lr.Material}' (<By Category> applied)"));
                        var widthInternal = UnitUtils.ConvertToInternalUnits(lr.Thickness, GetLengthUnit(doc));
                        // A zero or negative thickness becomes 0.8 in the document's length unit,
                        // for example 0.8 mm in a millimetre project; a membrane layer gets zero.
                        if (widthInternal <= 0) widthInternal = func == MaterialFunctionAssignment.Membrane ? 0 : UnitUtils.ConvertToInternalUnits(0.8, GetLengthUnit(doc));
                        newLayers.Add(new CompoundStructureLayer(widthInternal, func, matId));
                    }

                    if (!newLayers.Any())
                    {
                        skipped.Add(Lang.T($"{typeName}: 유효한 레이어 없음 (건너뜀)", $"{typeName}: no valid layers (skipped)"));
                        continue;
                    }

                    try
                    {
                        // If the target has no compound structure, the base type's structure is
                        // used as the template instead.
                        var compound = targetType.GetCompoundStructure() ?? baseType.GetCompoundStructure();
                        if (compound == null)
                        {
                            skipped.Add(Lang.T($"{typeName}: 복합 구조를 가져올 수 없음", $"{typeName}: could not get compound structure"));
                            continue;
                        }

                        // The new list replaces every layer of the structure.
                        compound.SetLayers(newLayers);

                        // 앞/뒤 코어 경계 행 위치를 기준으로 셸 레이어 수 설정 (실패 시 무시)
                        try
                        {
                            // Shell counts come from where the boundaries sit in the original row
                            // order. For rows L0, B, L1, L2, L3, B, L4, the first boundary follows
                            // 1 layer and the last follows 4, which gives exterior 1 and interior
                            // 5 - 4 = 1.
                            var totalLayers = layerRows.Count;

                            var structuralStartIndex = -1;
                            var cuStartIndex = -1;
                            var layerOffset = 0;
                            foreach (var lr in group)
                            {
                                if (lr.IsCoreBoundary)
                                {
                                    if (lr.CoreBoundaryType == "바닥/소프테/벽 마감 경계" && structuralStartIndex < 0)
                                        structuralStartIndex = layerOffset;
                                    else if (lr.CoreBoundaryType == "마감면 경계 (사용자층)")
                                        cuStartIndex = layerOffset;
                                }
                                else layerOffset++;
                            }

                            // If either boundary row is missing, the shell counts are left as they
                            // were after SetLayers; any failure in this block is ignored.
                            if (structuralStartIndex >= 0 && cuStartIndex >= 0)
                            {
                                var structuralCount = structuralStartIndex;
                                var cuCount = totalLayers - cuStartIndex;
                                // The two shell counts must together leave at least one core
                                // layer; otherwise neither is set.
                                if (structuralCount >= 0 && cuCount >= 0 && (structuralCount + cuCount) < newLayers.Count)
                                {
                                    compound.SetNumberOfShellLayers(ShellLayerType.Exterior, structuralCount);
                                    compound.SetNumberOfShellLayers(ShellLayerType.Interior, cuCount);
                                }
                            }
                        }
                        catch
                        {
                        }

                        // Wrapping is matched by position, because each sorted layer row produced
                        // exactly one new layer at the same index.
                        for (int i = 0; i < layerRows.Count && i < compound.LayerCount; i++)
                        {
                            try
                            {
                                compound.SetParticipatesInWrapping(i, layerRows[i].IsWrapping);
                            }
                            catch
                            {
                                // 개별 레이어 실패 시 무시
                            }
                        }

                        // A type is counted as created only if it was not an overwritten one.
                        targetType.SetCompoundStructure(compound);
                        updatedCount++;
                        if (!overwritten.Contains(typeName))
                            created.Add(typeName);
                    }
                    catch (Exception ex)
                    {
                        skipped.Add(Lang.T($"{typeName}: 복합 구조 저장 실패 ({ex.Message})", $"{typeName}: compound structure save failed ({ex.Message})"));
                    }
                }

                // The transaction is committed once, after all types have been processed.
                TxCheck.CommitOrThrow(trans);
            }

            // The result holds the number of types updated, then the created, overwritten and
            // skipped or warning lists.
            return Tuple.Create(updatedCount, created, overwritten, skipped);
        }

        private static ElementId FindMaterialByName(Document doc, string name)
        {
            // Blank names and the two placeholders return id -1 without searching, and the caller
            // adds no warning for them.
            if (string.IsNullOrWhiteSpace(name) || name == "<Default>" || name == "<By Category>")
                return new ElementId(-1L);
            // Every call scans all materials and returns the first whose name matches exactly,
            // with case counted.
            var mat = new FilteredElementCollector(doc).OfClass(typeof(Material))
                .Cast<Material>()
                .FirstOrDefault(m => m.Name == name);
            return mat?.Id ?? ElementId.InvalidElementId;
        }

        private static string GetMaterialName(Document doc, ElementId id)
        {
            // A missing id is exported as "<By Category>", and an id that does not resolve to a
            // Material as "<Default>". Both are placeholders that FindMaterialByName maps back to
            // -1.
            if (id == null || id == ElementId.InvalidElementId)
                return "<By Category>"; // 재료가 지정되지 않음 = By Category 처리
            return (doc.GetElement(id) as Material)?.Name ?? "<Default>";
        }

        /// <summary>
        /// 문서의 단위 설정에서 Length(길이) 단위를 가져옵니다.
        /// </summary>
        private static ForgeTypeId GetLengthUnit(Document doc)
        {
            // 문서의 단위 설정에서 Length 포맷 옵션을 가져옴
            var units = doc.GetUnits();
            // Export and import both use this unit, so CSV thickness values are read in the
            // importing document's length unit.
            var formatOptions = units.GetFormatOptions(SpecTypeId.Length);
            return formatOptions.GetUnitTypeId();
        }
    }
}
