/*
 * Moves compound layer definitions of wall types between a Revit document and a CSV file. Export
 * reads each wall type's compound structure into rows and surrounds the core layers with start and
 * end marker rows. WriteToCsv and ReadFromCsv store those rows as UTF-8 text. ImportToDocument
 * groups rows by type name and creates or overwrites types. It rebuilds their layers, restores
 * shell counts from the marker positions and sets wrapping flags. All changes happen in one
 * transaction, and it returns counts, names and collected warnings. Thickness values are expressed
 * in the document's display length unit both ways.
 */
using Autodesk.Revit.DB;
using QUANOVIO.CsvPlus.Models;
using QUANOVIO.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace QUANOVIO.CsvPlus.Services
{
    public static class WallTypeCsvService
    {
        /// <summary>
        /// Export labels for layer functions; any function not listed is written by its enum name
        /// in FunctionToCsv.
        /// </summary>
        private static readonly Dictionary<MaterialFunctionAssignment, string> FunctionEnToCsv =
            new Dictionary<MaterialFunctionAssignment, string>
            {
                { MaterialFunctionAssignment.Structure, Resources.Strings.aEn() },
                { MaterialFunctionAssignment.Substrate, Resources.Strings.aEO() },
                { MaterialFunctionAssignment.Insulation, Resources.Strings.aEo() },
                { MaterialFunctionAssignment.Finish1, Resources.Strings.aEP() },
                { MaterialFunctionAssignment.Finish2, Resources.Strings.aEp() },
                { MaterialFunctionAssignment.Membrane, Resources.Strings.aEQ() },
                { MaterialFunctionAssignment.StructuralDeck, Resources.Strings.aEq() },
            };
        /// <summary>
        /// Case-insensitive reverse table with extra aliases, so several labels can map to
        /// Insulation or Membrane; the enum-name fallback in ParseFunction covers text written for
        /// unlisted functions.
        /// </summary>
        private static readonly Dictionary<string, MaterialFunctionAssignment> CsvToFunction =
            new Dictionary<string, MaterialFunctionAssignment>(StringComparer.OrdinalIgnoreCase)
            {
                { Resources.Strings.aEn(),   MaterialFunctionAssignment.Structure },
                { Resources.Strings.aEO(),    MaterialFunctionAssignment.Substrate },
                { Resources.Strings.aEo(), MaterialFunctionAssignment.Insulation },
                { Resources.Strings.aER(),      MaterialFunctionAssignment.Insulation },
                { Resources.Strings.aEr(),     MaterialFunctionAssignment.Insulation },
                { Resources.Strings.aEP(),    MaterialFunctionAssignment.Finish1 },
                { Resources.Strings.aEp(),    MaterialFunctionAssignment.Finish2 },
                { Resources.Strings.aEQ(), MaterialFunctionAssignment.Membrane },
                { Resources.Strings.aES(),  MaterialFunctionAssignment.Membrane },
                { Resources.Strings.aEq(), MaterialFunctionAssignment.StructuralDeck },
            };
        private static string FunctionToCsv(MaterialFunctionAssignment fn)
            => FunctionEnToCsv.TryGetValue(fn, out string localized) ? localized : fn.ToString();

        /// <summary>
        /// Tries the label table first, then the enum name (Enum.TryParse also accepts numeric
        /// text). Unknown text becomes Structure, which later also triggers the minimum-thickness
        /// rule when its thickness is not positive.
        /// </summary>
        private static MaterialFunctionAssignment ParseFunction(string raw)
        {
            if (CsvToFunction.TryGetValue(raw.Trim(), out var result)) return result;
            if (Enum.TryParse<MaterialFunctionAssignment>(raw.Trim(), out var enumResult))
                return enumResult;
            return MaterialFunctionAssignment.Structure; 
        }
        /// <summary>
        /// Returns rows for every wall type with a compound structure, ordered by type name. Rows
        /// stay grouped by type, which WriteToCsv relies on for its blank separator lines.
        /// </summary>
        public static List<LayerTypeRow> ExportFromDocument(Document doc)
        {
            var rows = new List<LayerTypeRow>();

            var wallTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .OrderBy(w => w.Name);

            foreach (var wt in wallTypes)
            {
                var cs = wt.GetCompoundStructure();
                // Types with no compound structure produce no rows at all.
                if (cs == null) continue;

                int coreStart = cs.GetFirstCoreLayerIndex();
                int coreEnd = cs.GetLastCoreLayerIndex();
                var layers = cs.GetLayers();

                for (int i = 0; i < layers.Count; i++)
                {
                    var layer = layers[i];
                    string matName = GetMaterialName(doc, layer.MaterialId);
                    // Thickness is converted to the project's length display unit, not a fixed
                    // unit, so the CSV numbers match what the user sees in that project.
                    double thicknessMm = UnitUtils.ConvertFromInternalUnits(
                        layer.Width, GetLengthUnit(doc));
                    bool isWrapping = cs.ParticipatesInWrapping(i);

                    // Core区間の始まりマーカー
                    if (i == coreStart)
                    {
                        // Marker rows bracket the core. Example: five layers with core indexes 1
                        // to 3 give L0, start(1), L1, L2, L3, end(3), L4. A single core layer gets
                        // both markers around it.
                        rows.Add(LayerTypeRow.CoreBoundaryRow(
                            wt.Name, i, Resources.Strings.aEC(), Resources.Strings.aEy(), wt.FamilyName));
                    }

                    // 層本体
                    rows.Add(new LayerTypeRow
                    {
                        TypeName = wt.Name,
                        LayerIndex = i,
                        Function = FunctionToCsv(layer.Function),
                        Material = matName,
                        Thickness = thicknessMm,
                        IsWrapping = isWrapping,
                        ElementCategory = Resources.Strings.aEy(),
                        FamilyName = wt.FamilyName,
                    });

                    // Core区間の終わりマーカー
                    if (i == coreEnd)
                    {
                        rows.Add(LayerTypeRow.CoreBoundaryRow(
                            wt.Name, i, Resources.Strings.aED(), Resources.Strings.aEy(), wt.FamilyName));
                    }
                }
            }

            return rows;
        }
        
        /// <summary>
        /// Writes the header, then one line per row. A blank line is inserted whenever TypeName
        /// changes from the previous row, so unsorted input can split one type into several blocks.
        /// </summary>
        public static void WriteToCsv(string path, List<LayerTypeRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine(LayerTypeRow.Header);

            string previousName = null;
            foreach (var row in rows)
            {
                if (previousName != null && previousName != row.TypeName)
                    sb.AppendLine(); 

                sb.AppendLine(row.ToCsvLine());
                previousName = row.TypeName;
            }

            // The file is written with a UTF-8 byte order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }
        
        /// <summary>
        /// Blank lines and header lines are skipped. Lines that FromCsvLine rejects are dropped
        /// without a warning, and every row is tagged with the same category resource.
        /// </summary>
        public static List<LayerTypeRow> ReadFromCsv(string path)
        {
            var rows = new List<LayerTypeRow>();
            var lines = File.ReadAllLines(path, Encoding.UTF8);

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue; // 空行スキップ
                // Header lines are detected by a prefix match against a resource string, not by
                // comparing the whole Header.
                if (line.StartsWith(Resources.Strings.aEd())) continue; // ヘッダースキップ

                var row = LayerTypeRow.FromCsvLine(line, Resources.Strings.aEy());
                if (row != null) rows.Add(row);
            }

            return rows;
          
        }
        
        /// <summary>
        /// Returns (types written, created names, overwritten names, warnings). The first count
        /// includes overwritten types, and a type that fails is reported only in warnings.
        /// </summary>
        public static Tuple<int, List<string>, List<string>, List<string>> ImportToDocument(
            Document doc,
            List<LayerTypeRow> rows,
            bool overwriteExisting)
        {
            var warnings = new List<string>();
            var createdNames = new List<string>();
            var overwrittenNames = new List<string>();
            int created = 0;

            // GroupBy keeps first-appearance order, so types are processed in file order.
            // Duplicate names anywhere in the file merge into one group.
            var grouped = rows.GroupBy(r => r.TypeName).ToList();

            // When several wall types share a name, the Basic one is preferred, so an overwrite
            // targets a type that can hold layers.
            var existingTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .GroupBy(w => w.Name).ToDictionary(g => g.Key, g => g.FirstOrDefault(w => w.Kind == WallKind.Basic) ?? g.First());

            // New types are made by duplicating the first Basic wall type found. Without one, the
            // method returns before any transaction starts and adds a single warning.
            var baseWallType = existingTypes.Values.FirstOrDefault(w => w.Kind == WallKind.Basic);
            if (baseWallType == null)
            {
                warnings.Add(Lang.T(
                    Resources.Strings.aEZ(),
                    Resources.Strings.aEz()));
                return Tuple.Create(0, createdNames, overwrittenNames, warnings);
            }

            using (var txn = new Transaction(doc, Resources.Strings.aeA()))
            {
                txn.Start();

                foreach (var group in grouped)
                {
                    string typeName = group.Key;
                    // Marker rows are excluded and layers are ordered by LayerIndex. File order is
                    // still used later, when the markers are counted.
                    var layerRows = group.Where(r => !r.IsCoreBoundary)
                                         .OrderBy(r => r.LayerIndex)
                                         .ToList();

                    WallType wt;
                    if (existingTypes.TryGetValue(typeName, out var existingWt))
                    {
                        // Without overwrite permission an existing type is skipped with a warning
                        // and is not counted.
                        if (!overwriteExisting)
                        {
                            warnings.Add(Lang.T(
                                Resources.Strings.aEf() + typeName + Resources.Strings.aea(),
                                Resources.Strings.aEG() + typeName + Resources.Strings.aeB()));
                            continue;
                        }
                        wt = existingWt;
                        overwrittenNames.Add(typeName);
                    }
                    else
                    {
                        try
                        {
                            wt = baseWallType.Duplicate(typeName) as WallType;
                        }
                        catch (Exception ex)
                        {
                            warnings.Add(Lang.T(
                                Resources.Strings.aEg() + typeName + Resources.Strings.aEH() + ex.Message,
                                Resources.Strings.aEh() + typeName + Resources.Strings.aEH() + ex.Message));
                            continue;
                        }
                    }                    

                    var layers = new List<CompoundStructureLayer>();
                    foreach (var row in layerRows)
                    {
                        var func = ParseFunction(row.Function);
                        var matId = FindMaterialId(doc, row.Material);

                        // A missing material still adds the layer with no material. The warning is
                        // raised only when a real name was given, not a blank value or one of the
                        // placeholder names that GetMaterialName writes.
                        if (matId == ElementId.InvalidElementId && !string.IsNullOrWhiteSpace(row.Material) &&
                                                                   row.Material != Resources.Strings.adZ() &&
                                                                   row.Material != Resources.Strings.adz() &&
                                                                   row.Material != Resources.Strings.aEI())
                        {
                            warnings.Add(Lang.T(
                                Resources.Strings.aEi() + typeName + Resources.Strings.aEJ() + row.LayerIndex + Resources.Strings.aEj() + row.Material + Resources.Strings.aEK(),
                                Resources.Strings.aEk() + typeName + Resources.Strings.aEJ() + row.LayerIndex + Resources.Strings.aEj() + row.Material + Resources.Strings.aEL()));
                        }

                        double thicknessInternal = UnitUtils.ConvertToInternalUnits(
                            row.Thickness, GetLengthUnit(doc));

                        // A Structure layer with zero or negative thickness is raised to 0.1 in
                        // the project length unit and reported. Layers with other functions keep
                        // their thickness unchanged.
                        if (thicknessInternal <= 0 && func == MaterialFunctionAssignment.Structure)
                        {
                            thicknessInternal = UnitUtils.ConvertToInternalUnits(
                                0.1, GetLengthUnit(doc));
                            warnings.Add(Lang.T(
                                Resources.Strings.aEi() + typeName + Resources.Strings.aEJ() + row.LayerIndex + Resources.Strings.aeb() + ProjUnits.LenMm(0.1, true) + Resources.Strings.aeC(),
                                Resources.Strings.aEk() + typeName + Resources.Strings.aEJ() + row.LayerIndex + Resources.Strings.aec() + ProjUnits.LenMm(0.1, true)));
                        }

                        layers.Add(new CompoundStructureLayer(thicknessInternal, func, matId));
                    }

                    // A group that holds only marker rows changes nothing and is reported.
                    if (!layers.Any())
                    {
                        warnings.Add(Lang.T(
                            Resources.Strings.aEf() + typeName + Resources.Strings.aEl(),
                            Resources.Strings.aEG() + typeName + Resources.Strings.aEM()));
                        continue;
                    }

                    try
                    {

                        // The type's own structure is reused, so properties not replaced below
                        // carry over; the base type's structure is the fallback when the type has
                        // none.
                        var wcs = wt.GetCompoundStructure()
                                  ?? baseWallType.GetCompoundStructure();
                        if (wcs == null)
                        {
                            warnings.Add(Lang.T(
                                Resources.Strings.aEg() + typeName + Resources.Strings.aEm(),
                                Resources.Strings.aEh() + typeName + Resources.Strings.aEN()));
                            continue;
                        }

                        wcs.SetLayers(layers);
                        try
                        {
                            int orderedCount = layerRows.Count;
                            int startIdx = -1;
                            int endIdx = -1;

                            // Counts layer rows in file order before the first start marker
                            // (startIdx) and before the last end marker (endIdx). Trace: L0,
                            // start, L1, L2, L3, end, L4 gives startIdx 1, endIdx 4, orderedCount
                            // 5, so 1 exterior and 1 interior shell layer.
                            int orderedIdx = 0;
                            foreach (var boundaryRow in group)   
                            {
                                if (boundaryRow.IsCoreBoundary)
                                {
                                    if (boundaryRow.CoreBoundaryType == Resources.Strings.aEC() && startIdx < 0)
                                        startIdx = orderedIdx;
                                    else if (boundaryRow.CoreBoundaryType == Resources.Strings.aED())
                                        endIdx = orderedIdx;
                                }
                                else
                                {
                                    orderedIdx++;
                                }
                            }


                            if (startIdx >= 0 && endIdx >= 0)
                            {
                                int coreCount = startIdx;
                                int shellCount = orderedCount - endIdx;

                                // Shell counts are applied only when at least one layer is left
                                // for the core; otherwise, or if either marker is missing, the
                                // counts from SetLayers stay.
                                if (coreCount >= 0 && shellCount >= 0 && (coreCount + shellCount) < layers.Count)
                                {
                                    wcs.SetNumberOfShellLayers(ShellLayerType.Exterior, coreCount);
                                    wcs.SetNumberOfShellLayers(ShellLayerType.Interior, shellCount);
                                }
                            }
                        }
                        catch
                        {
                        }

                        // Wrapping flags follow the sorted layer rows by position, bounded by the
                        // structure's layer count; a layer that rejects the flag is skipped.
                        for (int i = 0; i < layerRows.Count && i < wcs.LayerCount; i++)
                        {
                            try
                            {
                                wcs.SetParticipatesInWrapping(i, layerRows[i].IsWrapping);
                            }
                            catch
                            {
                            }
                        }

                        // The edited structure is applied only here, so a group that fails earlier
                        // leaves its type's layers unchanged.
                        wt.SetCompoundStructure(wcs);
                        created++;

                        // Overwritten types were already listed, so only new types are added to
                        // createdNames.
                        if (!overwrittenNames.Contains(typeName))
                        {
                            createdNames.Add(typeName);
                        }

                    }
                    catch (Exception ex)
                    {
                        // A failure in one type becomes a warning, and the loop goes on, so the
                        // remaining types still share the single commit below.
                        warnings.Add(Lang.T(
                            Resources.Strings.aEg() + typeName + Resources.Strings.aEH() + ex.Message,
                            Resources.Strings.aEh() + typeName + Resources.Strings.aEH() + ex.Message));
                    }
                }

                TxCheck.CommitOrThrow(txn);
            }

            return Tuple.Create(created, createdNames, overwrittenNames, warnings);
        }
        
        /// <summary>
        /// Returns a resource string for layers without a material, and a localized placeholder
        /// when the id does not resolve to a Material. FindMaterialId recognises both on import.
        /// </summary>
        private static string GetMaterialName(Document doc, ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId) return Resources.Strings.aEI();
            return (doc.GetElement(id) as Material)?.Name ?? Lang.T(Resources.Strings.adZ(), Resources.Strings.adz());
        }

        /// <summary>
        /// Blank and placeholder names map to id -1 without searching. Other names need an exact,
        /// case-sensitive match, and the first material found wins.
        /// </summary>
        private static ElementId FindMaterialId(Document doc, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name == Resources.Strings.adZ() || name == Resources.Strings.adz() ||
                                                   name == Resources.Strings.aEI())
                return new ElementId(-1L);

            // All materials are scanned again on every call, once for each imported layer.
            var mat = new FilteredElementCollector(doc)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .FirstOrDefault(m => m.Name == name);

            return mat?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Export and import both read this unit, so a file is interpreted in the unit of whichever
        /// project imports it.
        /// </summary>
        private static ForgeTypeId GetLengthUnit(Document doc)
        {
            return doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
        }
    }
}
