using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.ParameterFill.Handlers;
using QUANOVIO.ParameterFill.Models;
using QUANOVIO.ParameterFill.Services;
using Xunit;

namespace QUANOVIO.Tests.Modify;

/// <summary>
/// Parameter Fill (A16), grid-axis mode: the labels GridLocator gives each element, which the
/// apply handler writes into the target parameter; CAD mode: the texts read from the picked drawing;
/// sub-column mode: the numbers the grids give.
/// </summary>
[Collection("Revit session")]
public class ParameterFillTests
{
    // Grids A, B, C run north at x = 0, 20, 40; grids 1, 2 run east at y = 0, 20.
    private static (Document doc, GridLocator locator) Grids()
    {
        var doc = new Document(new Application());
        foreach (var (name, x) in new[] { ("A", 0.0), ("B", 20.0), ("C", 40.0) })
            Grid.Create(doc, Line.CreateBound(new XYZ(x, -10, 0), new XYZ(x, 30, 0))).Name = name;
        foreach (var (name, y) in new[] { ("1", 0.0), ("2", 20.0) })
            Grid.Create(doc, Line.CreateBound(new XYZ(-10, y, 0), new XYZ(50, y, 0))).Name = name;
        return (doc, GridLocator.Build(doc, null));
    }

    private static Element Box(Document doc, double x0, double y0, double x1, double y1)
    {
        var loop = new CurveLoop();
        XYZ[] p = { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
        Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault() ?? Level.Create(doc, 0);
        var type = doc.AddElement(new FloorType { Name = "F" });
        Floor e = Floor.Create(doc, new[] { loop }, type.Id, level.Id);
        e.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0, y0, 0), Max = new XYZ(x1, y1, 3) };
        return e;
    }

    [Fact]
    public void An_element_in_the_bay_A_B_1_2_is_labelled_by_both_axes_columns_first_unless_asked()
    {
        var (doc, locator) = Grids();
        Element slab = Box(doc, 5, 5, 15, 15);

        Assert.Equal(5, locator.UsedGridCount);
        Assert.Equal("A~B-1~2", locator.GetLabel(slab, new GridFillOptions()));
        Assert.Equal("1~2-A~B", locator.GetLabel(slab, new GridFillOptions { AxisOrder = GridAxisOrder.RowFirst }));
    }

    // An element crossing grid B spans A~C; Skip leaves it unlabelled, Center names the bay at its centre.
    [Theory]
    [InlineData(GridOversizeMode.Span, "A~C-1~2")]
    [InlineData(GridOversizeMode.Skip, null)]
    [InlineData(GridOversizeMode.Center, "B-1~2")]
    public void An_element_crossing_a_grid_follows_the_oversize_choice(GridOversizeMode mode, string label)
    {
        var (doc, locator) = Grids();
        Element slab = Box(doc, 15, 5, 25, 15);

        Assert.Equal(label, locator.GetLabel(slab, new GridFillOptions { Oversize = mode }));
    }

    // The window's CAD source: the picked drawing's texts of the typed colour, handed to the apply handler in CAD mode.
    [Fact]
    public void A_CAD_text_of_the_chosen_colour_fills_the_parameter_of_the_element_it_lies_in()
    {
        var doc = new Document(new Application());
        var ui = new UIApplication(doc);
        Element room = Box(doc, 0, 0, 10, 10), other = Box(doc, 20, 0, 30, 10);
        foreach (Element e in new[] { room, other }) e.AddParameter(new Parameter("Mark", StorageType.String));
        string path = Path.Combine(Path.GetTempPath(), "fill-" + System.Guid.NewGuid().ToString("N") + ".dxf");
        File.WriteAllText(path, "0\nSECTION\n2\nENTITIES\n0\nTEXT\n8\n0\n62\n3\n10\n5\n20\n5\n30\n0\n1\nR-101\n"
            + "0\nTEXT\n8\n0\n62\n1\n10\n25\n20\n5\n30\n0\n1\nNOTE\n0\nENDSEC\n0\nEOF\n");
        (int ok, int skipped, int missed, string error) result = default;
        var handler = new ApplyParameterHandler
        {
            TargetParameter = new ParameterInfo { Name = "Mark", StorageType = StorageType.String, BuiltInParam = BuiltInParameter.INVALID, ElementsWithParam = { room.Id, other.Id } },
            CadMode = true,
            OnCadComplete = (ok, skipped, missed, error) => result = (ok, skipped, missed, error),
        };
        try { handler.CadTexts = CadTextService.ReadTexts(new CadPick { FilePath = path, MmPerUnit = 304.8 }, 3, out _); }
        finally { File.Delete(path); }

        handler.Execute(ui);

        Assert.Equal((1, 0, 1, (string)null), result);
        Assert.Equal("R-101", room.LookupParameter("Mark").AsString());
        Assert.True(string.IsNullOrEmpty(other.LookupParameter("Mark").AsString()));
    }

    // The picked elements' parameters: each gets its instance or type tag from the element that holds it.
    [Fact]
    public void A_picked_parameter_is_tagged_instance_or_type_by_the_element_that_holds_it()
    {
        var doc = new Document(new Application());
        Element slab = Box(doc, 0, 0, 10, 10), type = doc.GetElement(slab.GetTypeId());
        slab.AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String));
        type.AddParameter(new Parameter(new InternalDefinition("Zone"), StorageType.String, System.Guid.NewGuid()));
        var handler = new SelectElementsHandler { PresetElementIds = new() { slab.Id, type.Id } };

        handler.Execute(new UIApplication(doc));

        var kinds = handler.CollectedParameters.ToDictionary(p => p.Name, p => p.KindFlags);
        Assert.Equal((ParameterKindFlags.Instance, ParameterKindFlags.Type), (kinds["ALL_MODEL_INSTANCE_COMMENTS"], kinds["Zone"]));
    }

    // An MTEXT paragraph code with arguments (\pxqc;) is stripped whole, not left in front of the value.
    [Fact]
    public void An_MTEXT_paragraph_code_is_removed_with_its_arguments()
    {
        string path = Path.Combine(Path.GetTempPath(), "fill-" + System.Guid.NewGuid().ToString("N") + ".dxf");
        File.WriteAllText(path, "0\nSECTION\n2\nENTITIES\n0\nMTEXT\n8\n0\n62\n3\n10\n5\n20\n5\n30\n0\n40\n2.5\n1\n\\pxqc;R-101\n0\nENDSEC\n0\nEOF\n");
        try { Assert.Equal("R-101", Assert.Single(CadTextService.ReadTexts(new CadPick { FilePath = path, MmPerUnit = 304.8 }, 3, out _)).Text); }
        finally { File.Delete(path); }
    }

    // The window's sub-column source: every grid of the model (the window names none), through the grid callback.
    [Fact]
    public void The_sub_column_source_numbers_the_element_by_the_grids_it_stands_in()
    {
        var (doc, _) = Grids();
        var ui = new UIApplication(doc);
        Element slab = Box(doc, 5, 5, 15, 15);
        slab.AddParameter(new Parameter("Mark", StorageType.String));
        (int ok, int skipped, int missed, string error) result = default;
        var handler = new ApplyParameterHandler
        {
            TargetParameter = new ParameterInfo { Name = "Mark", StorageType = StorageType.String, BuiltInParam = BuiltInParameter.INVALID, ElementsWithParam = { slab.Id } },
            SubColumnMode = true,
            OnGridComplete = (ok, skipped, missed, error) => result = (ok, skipped, missed, error),
        };

        handler.Execute(ui);

        Assert.Equal((1, 0, 0, (string)null), result);
        Assert.Equal("A.1.1.A", slab.LookupParameter("Mark").AsString());
    }

    // Two grid families that both lean horizontal (about ±17°) still give one column and one row axis.
    [Fact]
    public void Sub_column_grids_that_both_lean_horizontal_give_a_column_and_a_row_axis()
    {
        var doc = new Document(new Application());
        foreach (var (name, y, slope) in new[] { ("A", 0.0, 0.3), ("B", 20.0, 0.3), ("1", 0.0, -0.3), ("2", 20.0, -0.3) })
            Grid.Create(doc, Line.CreateBound(new XYZ(-50, y - 50 * slope, 0), new XYZ(50, y + 50 * slope, 0))).Name = name;

        Assert.True(SubColumnLocator.Build(doc, null).IsValid);
    }
}
