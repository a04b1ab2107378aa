/*
 * Moves the layer build-up of ceiling types between a Revit document and a CSV file. Export turns
 * each ceiling-category type's compound structure into LayerTypeRow records, with marker rows
 * around the core. WriteToCsv and ReadFromCsv convert those records to UTF-8 text and back. Import
 * groups the rows by type name and either duplicates an existing ceiling type as a template or
 * overwrites a type with the same name. It then rebuilds the layers, restores core shell counts
 * from the markers and sets wrapping flags, all inside one transaction. Thicknesses use the
 * project's length display unit in both directions.
 */
using Autodesk.Revit.DB;
using QUANOVIO.CsvPlus.Models;
using QUANOVIO.Shared;
using System.IO;
using System.Text;

namespace QUANOVIO.CsvPlus.Services;

/// <summary>
/// CSV export/import for Ceiling compound structure types.
/// </summary>
public static class CeilingTypeCsvService
{
    private const string CATEGORY = "Ceiling";

    /// <summary>
    /// Names written on export; functions missing here fall back to the enum member name.
    /// </summary>
    private static readonly Dictionary<MaterialFunctionAssignment, string> FunctionNames = new()
    {
        { MaterialFunctionAssignment.Structure,    "Structure"  },
        { MaterialFunctionAssignment.Substrate,    "Substrate"  },
        { MaterialFunctionAssignment.Insulation,   "Insulation" },
        { MaterialFunctionAssignment.Finish1,      "Finish 1"  },
        { MaterialFunctionAssignment.Finish2,      "Finish 2"  },
        { MaterialFunctionAssignment.Membrane,     "Membrane" },
        { MaterialFunctionAssignment.StructuralDeck, "Structural Deck" },
    };

    /// <summary>
    /// Reverse lookup used on import, ignoring case, with aliases so several spellings map to one
    /// function. For example, "thermal" and "Thermal/Air Layer" both give Insulation.
    /// </summary>
    private static readonly Dictionary<string, MaterialFunctionAssignment> FunctionsByName =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { "Structure",         MaterialFunctionAssignment.Structure },
            { "Substrate",         MaterialFunctionAssignment.Substrate },
            { "Insulation",        MaterialFunctionAssignment.Insulation },
            { "Thermal/Air Layer", MaterialFunctionAssignment.Insulation },
            { "Thermal",           MaterialFunctionAssignment.Insulation },
            { "Finish 1",          MaterialFunctionAssignment.Finish1 },
            { "Finish 2",          MaterialFunctionAssignment.Finish2 },
            { "Membrane",          MaterialFunctionAssignment.Membrane },
            { "Membrane Layer",    MaterialFunctionAssignment.Membrane },
            { "Structural Deck",   MaterialFunctionAssignment.StructuralDeck },
        };

    private static string FunctionToString(MaterialFunctionAssignment f) =>
        FunctionNames.TryGetValue(f, out var s) ? s : f.ToString();

    /// <summary>
    /// Tries the alias table first, then the enum member name (Enum.TryParse, case-sensitive). Any
    /// text matching neither, such as "Paint", becomes Finish1 without an error.
    /// </summary>
    private static MaterialFunctionAssignment StringToFunction(string s)
    {
        if (FunctionsByName.TryGetValue(s.Trim(), out var f)) return f;
        if (Enum.TryParse<MaterialFunctionAssignment>(s.Trim(), out var e)) return e;
        return MaterialFunctionAssignment.Finish1;
    }

    /// <summary>
    /// Skipped types and their reasons go into the out list; a failure in one type never stops the
    /// others. Rows come out grouped by type in name order, which WriteToCsv relies on for its
    /// blank-line separation.
    /// </summary>
    public static List<LayerTypeRow> ExportFromDocument(Document doc, out List<string> skipped)
    {
        var rows      = new List<LayerTypeRow>();
        skipped       = new List<string>();
        var ceilingCatId = new ElementId(BuiltInCategory.OST_Ceilings);

        foreach (var ct in new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>()
                     .Where(t => { try { return t.Category != null && t.Category.Id == ceilingCatId; } catch { return false; } })
                     .OrderBy(t => t.Name))
        {
            try
            {
                var cs = ct.GetCompoundStructure();
                if (cs == null) { skipped.Add(ct.Name + " (no compound structure)"); continue; }
                int firstCoreIndex = cs.GetFirstCoreLayerIndex();
                int lastCoreIndex  = cs.GetLastCoreLayerIndex();
                var layers = cs.GetLayers();
                for (int i = 0; i < layers.Count; i++)
                {
                    var layer = layers[i];
                    bool isWrapping = cs.ParticipatesInWrapping(i);
                    // Marker rows bracket the core. With four layers and core layers 1 to 2, the
                    // rows are L0, first marker, L1, L2, second marker, L3. ImportToDocument
                    // counts layers before each marker to rebuild the shell counts.
                    if (i == firstCoreIndex)
                        rows.Add(LayerTypeRow.CoreBoundaryRow(ct.Name, i, LayerTypeRow.CoreBoundary_FirstLayer, CATEGORY, ct.FamilyName));
                    rows.Add(new LayerTypeRow
                    {
                        TypeName        = ct.Name,
                        LayerIndex      = i,
                        Function        = FunctionToString(layer.Function),
                        Material        = MatName(doc, layer.MaterialId),
                        Thickness       = UnitUtils.ConvertFromInternalUnits(layer.Width, FootUnits(doc)),
                        IsWrapping      = isWrapping,
                        ElementCategory = CATEGORY,
                        FamilyName      = ct.FamilyName
                    });
                    if (i == lastCoreIndex)
                        rows.Add(LayerTypeRow.CoreBoundaryRow(ct.Name, i, LayerTypeRow.CoreBoundary_SecondLayer, CATEGORY, ct.FamilyName));
                }
            }
            catch (Exception ex) { skipped.Add(ct.Name + " (" + ex.Message + ")"); }
        }
        return rows;
    }

    /// <summary>
    /// A blank line is added only when TypeName changes from the previous row, so rows of one type
    /// must be contiguous to stay in one block. The file is written with a UTF-8 byte order mark.
    /// </summary>
    public static void WriteToCsv(string path, List<LayerTypeRow> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine(LayerTypeRow.Header);
        string? prev = null;
        foreach (var r in rows)
        {
            if (prev != null && prev != r.TypeName) sb.AppendLine();
            sb.AppendLine(r.ToCsvLine());
            prev = r.TypeName;
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    public static List<LayerTypeRow> ReadFromCsv(string path)
    {
        var rows = new List<LayerTypeRow>();
        foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
        {
            // Blank lines, including the separators WriteToCsv adds, and lines starting with '#'
            // are ignored. Any line FromCsvLine returns null for is dropped.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
            var r = LayerTypeRow.FromCsvLine(line, CATEGORY);
            if (r != null) rows.Add(r);
        }
        return rows;
    }

    /// <summary>
    /// Returns the number of types applied, then the created names, the overwritten names and the
    /// error messages.
    /// </summary>
    public static Tuple<int, List<string>, List<string>, List<string>> ImportToDocument(
        Document doc, List<LayerTypeRow> rows, bool overwriteExisting)
    {
        var created = new List<string>(); var overwritten = new List<string>(); var errors = new List<string>();
        int count = 0;
        // Covers every CeilingType regardless of category; if several share a name, the first one
        // found represents it.
        var existing = new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>()
            .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
        // A type that already has a compound structure is preferred as the template for
        // duplication, so new types start out layered.
        var template = existing.Values.FirstOrDefault(t => { try { return t.GetCompoundStructure() != null; } catch { return false; } }) ?? existing.Values.FirstOrDefault();
        if (template == null)
        {
            errors.Add(Lang.T("기존 CeilingType이 없습니다. Revit에서 최소 하나의 Ceiling을 배치한 후 다시 시도하세요.", "No existing CeilingType found. Place at least one Ceiling in Revit first."));
            return Tuple.Create(0, created, overwritten, errors);
        }
        using (var tx = new Transaction(doc, "PPAP CSV+ Import Ceiling"))
        {
            tx.Start();
            foreach (var grp in rows.GroupBy(r => r.TypeName))
            {
                string name = grp.Key;
                var sorted = grp.Where(r => !r.IsCoreBoundary).OrderBy(r => r.LayerIndex).ToList();
                CeilingType target;
                // A name is added to overwritten when it is chosen, before its layers are applied,
                // so it stays there even if applying fails later.
                if (existing.TryGetValue(name, out var existingType))
                {
                    if (!overwriteExisting) { errors.Add(Lang.T("[" + name + "] 이미 존재하는 이름 - 덮어쓰기 체크하면 교체됩니다", "[" + name + "] already exists - overwrite checkbox must be checked to replace")); continue; }
                    target = existingType; overwritten.Add(name);
                }
                else
                {
                    try { target = template.Duplicate(name) as CeilingType; }
                    catch (Exception ex) { errors.Add(Lang.T("[" + name + "] 타입 생성 실패: " + ex.Message, "[" + name + "] Type creation failed: " + ex.Message)); continue; }
                }
                var layers = new List<CompoundStructureLayer>();
                foreach (var row in sorted)
                {
                    var fn = StringToFunction(row.Function); var matId = FindMat(doc, row.Material);
                    // FindMat returns id -1 for blank or by-category names, so only a named
                    // material that is missing from the document is reported; the layer still uses
                    // id -1.
                    if (matId == ElementId.InvalidElementId && !string.IsNullOrWhiteSpace(row.Material) && row.Material != "<By Category>" && row.Material != "(By Category)")
                        errors.Add(Lang.T("[" + name + " L" + row.LayerIndex + "] 재료 '" + row.Material + "' 없음 - (By Category) 사용", "[" + name + " L" + row.LayerIndex + "] material '" + row.Material + "' not found - using <By Category>"));
                    double t2 = UnitUtils.ConvertToInternalUnits(row.Thickness, FootUnits(doc));
                    // A zero or negative thickness becomes 0.8 in the document's length unit,
                    // because a non-membrane layer needs a positive width; a membrane layer gets zero.
                    if (t2 <= 0.0) t2 = fn == MaterialFunctionAssignment.Membrane ? 0.0 : UnitUtils.ConvertToInternalUnits(0.8, FootUnits(doc));
                    layers.Add(new CompoundStructureLayer(t2, fn, matId));
                }
                if (!layers.Any()) { errors.Add(Lang.T("[" + name + "] 레이어가 없어 건너뜀", "[" + name + "] no layers, skipped")); continue; }
                try
                {
                    // A type without its own structure borrows the template's, which is then
                    // filled with the new layers.
                    var cs = target.GetCompoundStructure() ?? template.GetCompoundStructure();
                    if (cs == null) { errors.Add(Lang.T("[" + name + "] CompoundStructure를 가져올 수 없음", "[" + name + "] could not get CompoundStructure")); continue; }
                    cs.SetLayers(layers);
                    try
                    {
                        int totalRows = sorted.Count;
                        int firstIndex = -1, secondIndex = -1;
                        int layerIdx = 0;
                        // Walks the group in file order, not LayerIndex order. Each marker records
                        // how many layer rows came before it; the first FirstLayer marker and the
                        // last SecondLayer marker win.
                        foreach (var r in grp)
                        {
                            if (r.IsCoreBoundary)
                            {
                                if (r.CoreBoundaryType == LayerTypeRow.CoreBoundary_FirstLayer && firstIndex < 0) firstIndex = layerIdx;
                                else if (r.CoreBoundaryType == LayerTypeRow.CoreBoundary_SecondLayer) secondIndex = layerIdx;
                            }
                            else layerIdx++;
                        }
                        if (firstIndex >= 0 && secondIndex >= 0)
                        {
                            // Exterior shell is the layer count before the first marker, and
                            // interior shell is the count after the second. With 4 layers and
                            // markers after layer 1 and after layer 3, that gives 1 and 1. Since 1
                            // + 1 < 4, at least one core layer remains and the counts are applied.
                            int coreLayers = firstIndex; int secondFromTotal = totalRows - secondIndex;
                            if (coreLayers >= 0 && secondFromTotal >= 0 && (coreLayers + secondFromTotal) < layers.Count)
                            {
                                cs.SetNumberOfShellLayers(ShellLayerType.Exterior, coreLayers); cs.SetNumberOfShellLayers(ShellLayerType.Interior, secondFromTotal);
                            }
                        }
                    }
                    catch { }
                    // Flags follow the sorted rows by position; a layer the structure refuses to
                    // wrap keeps its current setting.
                    for (int i = 0; i < sorted.Count && i < cs.LayerCount; i++)
                    {
                        try { cs.SetParticipatesInWrapping(i, sorted[i].IsWrapping); } catch { }
                    }
                    // Only a structure applied without an exception adds to the count and, for a
                    // name that was not overwritten, to created.
                    target.SetCompoundStructure(cs); count++; if (!overwritten.Contains(name)) created.Add(name);
                }
                catch (Exception ex) { errors.Add(Lang.T("[" + name + "] 적용 실패: " + ex.Message, "[" + name + "] apply failed: " + ex.Message)); }
            }
            TxCheck.CommitOrThrow(tx);
        }
        return Tuple.Create(count, created, overwritten, errors);
    }

    /// <summary>
    /// A null or invalid id exports as "(By Category)". An id that doesn't resolve to a Material
    /// exports as "&lt;By Category&gt;". FindMat recognises both on import.
    /// </summary>
    private static string MatName(Document doc, ElementId id) =>
        (id == null || id == ElementId.InvalidElementId) ? "(By Category)" : (doc.GetElement(id) as Material)?.Name ?? "<By Category>";
    private static ElementId FindMat(Document doc, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name == "<By Category>" || name == "(By Category)") return new ElementId(-1);
        // Matches the material name exactly, case included, and takes the first match.
        return new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == name)?.Id ?? ElementId.InvalidElementId;
    }
    /// <summary>
    /// Gives the unit of the project's Length format options, whatever that unit is.
    /// </summary>
    private static ForgeTypeId FootUnits(Document doc) =>
        doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
}
