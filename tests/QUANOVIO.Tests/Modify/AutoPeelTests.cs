using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.AutoPeel;
using Xunit;

namespace QUANOVIO.Tests.Modify;

/// <summary>Auto Peel (A25): the handler the window raises splits a compound wall into one wall per layer.</summary>
[Collection("Revit session")]
public class AutoPeelTests
{
    private const double Mm = 1 / 304.8;

    private static (Document doc, Wall wall) Model(params double[] layersMm)
    {
        var doc = new Document(new Application());
        new UIApplication(doc);
        Level level = Level.Create(doc, 0);
        var type = doc.AddElement(new WallType { Name = "Composite" });
        var cs = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 1, ElementId.InvalidElementId);
        cs.SetLayers(layersMm.Select(w => new CompoundStructureLayer(w * Mm, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId)).ToList());
        type.SetCompoundStructure(cs);
        Wall wall;
        using (var t = new Transaction(doc, "setup"))
        {
            t.Start();
            wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, level.Id, 10, 0, false, false);
            t.Commit();
        }
        return (doc, wall);
    }

    private static PeelRunOutcome Run(PeelEventHandler handler, Wall wall, PeelAction action = PeelAction.Run)
    {
        PeelRunOutcome outcome = null;
        handler.Action = action;
        handler.WallIds = new List<ElementId> { wall.Id };
        handler.OnRun = o => outcome = o;
        ExternalEvent.Create(handler).Raise();
        return outcome;
    }

    // Layers of 20, 200 and 15 mm on a centreline wall sit 107.5, -2.5 and -110 mm off the line,
    // toward the exterior side (the wall's orientation, +Y here).
    [Fact]
    public void A_three_layer_wall_becomes_three_single_layer_walls_where_its_layers_were()
    {
        var (doc, wall) = Model(20, 200, 15);

        PeelRunOutcome outcome = Run(new PeelEventHandler(), wall);

        Assert.Null(outcome.Error);
        Assert.Equal(3, outcome.CreatedWalls);
        Assert.Null(doc.GetElement(wall.Id));
        var walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
        // Width (mm) -> offset of the location line from the original's (mm).
        var placed = walls.ToDictionary(w => System.Math.Round(w.Width / Mm, 6), w => System.Math.Round(((LocationCurve)w.Location).Curve.GetEndPoint(0).Y / Mm, 6));
        Assert.Equal(new Dictionary<double, double> { [20] = 107.5, [200] = -2.5, [15] = -110 }, placed);
    }

    [Fact]
    public void A_single_layer_wall_is_skipped_and_kept()
    {
        var (doc, wall) = Model(200);

        PeelRunOutcome outcome = Run(new PeelEventHandler(), wall);

        Assert.Equal(0, outcome.CreatedWalls);
        Assert.Equal(1, outcome.SkippedWalls);
        Assert.Equal(PeelEventHandler.DescribeSkip(PeelSkipReason.SingleLayer), outcome.Rows[0].Status);
        Assert.NotNull(doc.GetElement(wall.Id));
    }

    // The trim pass pulls the near ends of two same-type walls to their crossing; a wall whose
    // start is pulled keeps running the same way.
    [Fact]
    public void Trimming_a_wall_at_its_start_keeps_its_direction()
    {
        var (doc, wall) = Model(200);
        Wall other;
        using (var t = new Transaction(doc, "trim"))
        {
            t.Start();
            other = Wall.Create(doc, Line.CreateBound(new XYZ(11, 1, 0), new XYZ(11, 10, 0)), wall.WallType.Id, wall.LevelId, 10, 0, false, false);
            WallPeelService.TrimSameMaterialLayers(doc, new Dictionary<long, List<ElementId>> { [1] = new List<ElementId> { wall.Id, other.Id } });
            t.Commit();
        }

        Curve moved = ((LocationCurve)other.Location).Curve;
        Assert.True(moved.GetEndPoint(0).IsAlmostEqualTo(new XYZ(11, 0, 0)));
        Assert.True(moved.GetEndPoint(1).IsAlmostEqualTo(new XYZ(11, 10, 0)));
    }

    // A second peel meets the layer types of the first, one of them since edited: "load from file"
    // (the dialog's UseFile) rewrites that type, "keep project's type" leaves it and makes a copy.
    [Theory]
    [InlineData(TypeConflictAction.UseFile, 200.0, 3)]
    [InlineData(TypeConflictAction.KeepProject, 100.0, 4)]
    public void An_edited_layer_type_is_rewritten_or_kept_as_the_conflict_answer_says(TypeConflictAction answer, double editedWidthAfter, int layerTypes)
    {
        var (doc, wall) = Model(20, 200, 15);
        WallType type = wall.WallType;
        Wall second;
        using (var t = new Transaction(doc, "second"))
        {
            t.Start();
            second = Wall.Create(doc, Line.CreateBound(new XYZ(0, 20, 0), new XYZ(10, 20, 0)), type.Id, wall.LevelId, 10, 0, false, false);
            t.Commit();
        }
        Run(new PeelEventHandler(), wall);
        WallType edited = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Single(w => System.Math.Abs(w.Width - 200 * Mm) < 1e-9);
        edited.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 100 * Mm, ElementId.InvalidElementId));
        List<TypeConflict> asked = null;
        var handler = new PeelEventHandler { OnConflicts = c => { asked = c; return c.ToDictionary(x => x.TypeName, x => answer); } };

        PeelRunOutcome outcome = Run(handler, second);

        Assert.Equal(edited.Name, Assert.Single(asked).TypeName);
        Assert.Equal(3, outcome.CreatedWalls);
        Assert.Equal(editedWidthAfter, System.Math.Round(edited.Width / Mm, 6));
        Assert.Equal(layerTypes, new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Count(w => w.Id != type.Id));
    }
}
