/*
 * Builds one wall constrained between levels at 0, 10 and 20 and feeds hand-built rows to the
 * relevel handler's Apply action. The tests check that a moved constraint keeps its absolute
 * elevation by adjusting its offset. They also check that only ticked rows with a different target
 * level are written.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Relevel;
using Xunit;

namespace QUANOVIO.Tests.Modify;

/// <summary>
/// Relevel (A17): the handler's Apply moves the rows the window hands it. Its Collect step hides and
/// shows the window around the pick, so it can't load here; the rows are built as it builds them.
/// </summary>
[Collection("Revit session")]
public class RelevelTests
{
    private static (Document doc, Level ground, Level first, Level second, Wall wall) Model()
    {
        var doc = new Document(new Application());
        new UIApplication(doc);
        Level ground = Level.Create(doc, 0), first = Level.Create(doc, 10), second = Level.Create(doc, 20);
        var type = doc.AddElement(new WallType { Name = "W200" });
        Wall wall;
        using (var t = new Transaction(doc, "setup"))
        {
            t.Start();
            // A base on the level at 10 with offset 2 puts the wall's base at elevation 12. With
            // the top set below to the level at 20 with offset -1, the top sits at 19.
            wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, first.Id, 8, 2, false, false);
            t.Commit();
        }
        wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(second.Id);
        wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(-1.0);
        return (doc, ground, first, second, wall);
    }

    /// <summary>
    /// Every row uses the offset mechanism and carries the single wall; Target gives the id, name
    /// and elevation of the level to move to.
    /// </summary>
    private static RelevelRow Row(Wall wall, Level from, Level to, BuiltInParameter level, BuiltInParameter offset) => new RelevelRow
    {
        Category = "Walls",
        FromLevelId = from.Id,
        LevelBip = level,
        OffsetBip = offset,
        Mech = LevelMech.Offset,
        Elements = new List<ElementId> { wall.Id },
        Target = new LevelOption { Id = to.Id, Name = to.Name, Elevation = to.Elevation },
    };

    private static string Apply(params RelevelRow[] rows)
    {
        string summary = null;
        var handler = new RelevelEventHandler { Action = RelevelAction.Apply, RowsToApply = rows.ToList() };
        handler.Applied += s => summary = s;
        // Throwing from the error event makes any handler error fail the test instead of leaving
        // the summary null.
        handler.ErrorOccurred += e => throw new System.Exception(e);
        ExternalEvent.Create(handler).Raise();
        return summary;
    }

    [Fact]
    public void A_wall_base_moved_to_a_lower_level_keeps_its_height_through_the_offset()
    {
        var (doc, ground, first, second, wall) = Model();

        Apply(Row(wall, first, ground, BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.WALL_BASE_OFFSET));

        Assert.Equal(ground.Id, wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId());
        // The base stays at elevation 12: the new level at 0 plus offset 12 equals the old level
        // at 10 plus 2.
        Assert.Equal(12, wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble(), 9);
    }

    // Picking a new target ticks a row; an unticked row, or one left on its own level, is not written.
    [Fact]
    public void Only_ticked_rows_with_a_new_level_are_written()
    {
        var (doc, ground, first, second, wall) = Model();
        RelevelRow top = Row(wall, second, first, BuiltInParameter.WALL_HEIGHT_TYPE, BuiltInParameter.WALL_TOP_OFFSET);
        RelevelRow bottom = Row(wall, first, ground, BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.WALL_BASE_OFFSET);
        // This is set after Row has assigned Target, so the untick is what the handler sees.
        bottom.Apply = false;
        RelevelRow same = Row(wall, first, first, BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.WALL_BASE_OFFSET);
        same.Apply = true;

        Apply(top, bottom, same);

        Assert.True(top.Apply);
        Assert.Equal(first.Id, wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId());
        // The top stays at 19: the level at 10 plus 9 equals the level at 20 minus 1.
        Assert.Equal(9, wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble(), 9);
        Assert.Equal(first.Id, wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId());
        // The base keeps the level at 10 with offset 2, because bottom was unticked and same
        // targets its own level.
        Assert.Equal(2, wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble(), 9);
    }
}
