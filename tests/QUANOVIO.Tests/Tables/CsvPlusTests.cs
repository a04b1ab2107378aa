/*
 * Checks how layered floor and ceiling types go out to CSV and come back in. Floor builds a floor
 * type whose compound structure has one layer per tuple given. Temp returns a fresh CSV path and
 * writes text into it when text is given. The first test runs the export and import handlers
 * through external events across two documents. The other tests call the floor and ceiling
 * services directly, to check core and shell layers, whether existing types are overwritten, and a
 * type name that appears in two families.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.CsvPlus.Handlers;
using QUANOVIO.CsvPlus.Models;
using QUANOVIO.CsvPlus.Services;
using Xunit;

namespace QUANOVIO.Tests.Tables;

/// <summary>
/// CSV Plus (A32): the layers of floor types out to a file and back in, through the handlers its window raises.
/// Wall types can't be followed here: WallTypeCsvService's label table is keyed by hidden strings, and the
/// holder's keys (aEO, aEo...) clash in its case-insensitive dictionary, so the class can't load.
/// </summary>
[Collection("Revit session")]
public class CsvPlusTests
{
    private static FloorType Floor(Document doc, string name, params (double mm, MaterialFunctionAssignment fn, string material)[] layers)
    {
        var type = doc.AddElement(new FloorType { Name = name, Category = Category.GetCategory(doc, BuiltInCategory.OST_Floors) });
        // A type made with no layers gets no compound structure. The export skips it, as the Plain
        // type shows.
        if (layers.Length == 0) return type;
        // The single-layer structure is only a container here, because SetLayers replaces its
        // whole layer list.
        var cs = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 1, ElementId.InvalidElementId);
        // Each width is converted from millimetres to feet by dividing by 304.8. A null material
        // name leaves the layer with no material; any other name creates a new material with that
        // name.
        cs.SetLayers(layers.Select(l => new CompoundStructureLayer(l.mm / 304.8, l.fn,
            l.material == null ? ElementId.InvalidElementId : Material.Create(doc, l.material))).ToList());
        type.SetCompoundStructure(cs);
        return type;
    }

    private static string Temp(string text = null)
    {
        string path = Path.Combine(Path.GetTempPath(), "csvplus-" + Guid.NewGuid().ToString("N") + ".csv");
        // With no text the file is not created, which leaves the path free for the export to
        // write.
        if (text != null) File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Floor_types_are_written_to_a_file_and_a_file_makes_new_types_from_the_first_layered_one()
    {
        var source = new Document();
        new UIApplication(source);
        // Slab 200 has two layers, while Plain has none and must appear in SkippedTypes, so
        // ExportedCount is 1.
        Floor(source, "Slab 200", (150, MaterialFunctionAssignment.Structure, "Concrete"), (50, MaterialFunctionAssignment.Finish1, null));
        Floor(source, "Plain");
        var export = new CsvPlusExportHandler { Category = CsvPlusCategory.Floor, FilePath = Temp() };
        ExternalEvent.Create(export).Raise();
        Assert.Null(export.ErrorMessage);
        Assert.Equal(1, export.ExportedCount);
        Assert.Contains("Plain", export.SkippedTypes.Single());
        Assert.True(new FileInfo(export.FilePath).Length > 0);

        var target = new Document();
        new UIApplication(target);
        // Base is the target document's only layered floor type, the one that new types are built
        // from.
        Floor(target, "Base", (100, MaterialFunctionAssignment.Structure, "Concrete"));
        var import = new CsvPlusImportHandler
        {
            Category = CsvPlusCategory.Floor,
            FilePath = Temp("Deck 250,0,마감1,Concrete,20,True\nDeck 250,1,구조,Concrete,230,False\nDeck 250,2,Finish2,Tile,0,False\n")
        };
        ExternalEvent.Create(import).Raise();

        Assert.Null(import.ErrorMessage);
        Assert.Equal(new[] { "Deck 250" }, import.AddedTypes);
        Assert.Contains("'Tile'", import.Warnings.Single());
        var deck = new FilteredElementCollector(target).OfClass(typeof(FloorType)).Cast<FloorType>().Single(t => t.Name == "Deck 250");
        IList<CompoundStructureLayer> layers = deck.GetCompoundStructure().GetLayers();
        Assert.Equal(new[] { MaterialFunctionAssignment.Finish1, MaterialFunctionAssignment.Structure, MaterialFunctionAssignment.Finish2 }, layers.Select(l => l.Function));
        // Widths are read in the project's unit (millimetres here); a zero width becomes 0.8 of it.
        Assert.Equal(new[] { 20.0, 230.0, 0.8 }, layers.Select(l => Math.Round(l.Width * 304.8, 6)));
        // The True flag on the row for layer 0 comes back as wrapping on layer 0.
        Assert.True(deck.GetCompoundStructure().ParticipatesInWrapping(0));
    }

    [Fact]
    public void Core_markers_bring_the_shell_layers_back_on_their_own_side()
    {
        var source = new Document();
        FloorType slab = Floor(source, "Slab", (10, MaterialFunctionAssignment.Finish1, null), (200, MaterialFunctionAssignment.Structure, null),
            (30, MaterialFunctionAssignment.Substrate, null), (5, MaterialFunctionAssignment.Membrane, null));
        CompoundStructure cs = slab.GetCompoundStructure();
        // Of the four layers, one exterior and two interior shell layers leave layer 1 alone as
        // the core. The import must restore this as first and last core index 1.
        cs.SetNumberOfShellLayers(ShellLayerType.Exterior, 1);
        cs.SetNumberOfShellLayers(ShellLayerType.Interior, 2);
        slab.SetCompoundStructure(cs);
        var rows = FloorTypeCsvService.ExportFromDocument(source, out _);

        var target = new Document();
        FloorType old = Floor(target, "Slab", (100, MaterialFunctionAssignment.Structure, null));
        // With overwrite off, the existing Slab keeps its single layer. Item1 is 0 and Item4 holds
        // one entry.
        var kept = FloorTypeCsvService.ImportToDocument(target, rows, false);
        Assert.Equal((0, 1), (kept.Item1, kept.Item4.Count));
        Assert.Equal(1, old.GetCompoundStructure().LayerCount);

        // With overwrite on, the existing type's structure is replaced in place. The same old
        // instance then reads back four layers, and Item3 names Slab.
        var replaced = FloorTypeCsvService.ImportToDocument(target, rows, true);
        CompoundStructure back = old.GetCompoundStructure();
        Assert.Equal((1, "Slab"), (replaced.Item1, replaced.Item3.Single()));
        Assert.Equal((4, 1, 1), (back.LayerCount, back.GetFirstCoreLayerIndex(), back.GetLastCoreLayerIndex()));
    }

    [Fact]
    public void Ceiling_types_of_one_name_in_two_families_do_not_stop_an_import()
    {
        var doc = new Document();
        // Two ceiling types share the name Generic but sit in different families. Importing Board
        // must still succeed, returning 1 and listing Board in Item2.
        doc.AddElement(new CeilingType { Name = "Generic", FamilyName = "Compound Ceiling" })
            .SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.05, ElementId.InvalidElementId));
        doc.AddElement(new CeilingType { Name = "Generic", FamilyName = "Basic Ceiling" });
        var rows = new List<LayerTypeRow> { new LayerTypeRow { TypeName = "Board", LayerIndex = 0, Function = "Finish 1", Thickness = 15 } };

        var result = CeilingTypeCsvService.ImportToDocument(doc, rows, false);

        Assert.Equal((1, "Board"), (result.Item1, result.Item2.Single()));
    }
}
