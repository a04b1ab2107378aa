/*
 * Calls WallSplitter and WallOpeningBuilder directly inside test transactions. Each test rebuilds
 * the model through Model, takes a WallJoinSnapshot of the unsplit wall, and passes that snapshot
 * and the level list to the splitting call. The results are read from the returned WallSpan list
 * and from the document.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using CheckBoxSelection;
using Xunit;

namespace QUANOVIO.Tests.Divide;

// The splitting rules the wall job (DivideWallJobTests) runs on: pieces keep the wall's bottom, height and
// type, unjoined pieces keep joins only at the outer ends, and lines that miss the wall cut nothing.
public class DivideWallTests
{
    /// <summary>
    /// The wall runs 30 ft along x with height 10 and base offset 1 on the level at 0. It therefore
    /// spans z 1 to 11, the ZBottom and ZTop the spans are checked against. A second level at 12 is
    /// returned with it.
    /// </summary>
    private static (Document doc, Wall wall, List<Level> levels) Model()
    {
        var doc = new Document(new Application());
        var levels = new List<Level> { Level.Create(doc, 0), Level.Create(doc, 12) };
        var type = doc.AddElement(new WallType { Name = "Generic 200" });
        using var t = new Transaction(doc, "setup");
        t.Start();
        Wall wall = Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(30, 0, 0)), type.Id, levels[0].Id, 10, 1, false, false);
        t.Commit();
        return (doc, wall, levels);
    }

    /// <summary>
    /// Builds a flat grid line at z 0 between two plan points.
    /// </summary>
    private static Line Grid(double x1, double y1, double x2, double y2) => Line.CreateBound(new XYZ(x1, y1, 0), new XYZ(x2, y2, 0));

    [Fact]
    public void Grid_lines_that_cross_a_wall_cut_it_into_full_height_pieces_between_the_crossings()
    {
        var (doc, wall, levels) = Model();
        // The snapshot is taken from the wall before any split.
        var snapshot = new WallJoinSnapshot(wall, doc);
        List<WallSpan> spans;
        using (var t = new Transaction(doc, "split"))
        {
            t.Start();
            // The grid at x 20 is listed first and the one at x 10 runs downward, yet the join
            // checks below show the spans come back in order along the wall.
            spans = WallSplitter.SplitWallByCurves(doc, wall, snapshot, new List<Curve> { Grid(20, -5, 20, 5), Grid(10, 5, 10, -5) }, levels, false);
            t.Commit();
        }

        Assert.Equal(new[] { 10.0, 10.0, 10.0 }, spans.Select(s => ((LocationCurve)s.Wall.Location).Curve.Length).ToArray());
        Assert.All(spans, s =>
        {
            Assert.Equal(1.0, s.ZBottom, 9);
            Assert.Equal(11.0, s.ZTop, 9);
            Assert.Equal(wall.GetTypeId(), s.Wall.GetTypeId());
            // Every piece keeps the source's height parameter of 10.
            Assert.Equal(10.0, s.Wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 9);
        });
        // Without joining, only the outer ends of the run keep their joins.
        Assert.True(WallUtils.IsWallJoinAllowedAtEnd(spans[0].Wall, 0));
        // End 1 of the first piece and end 0 of the second meet at the cut at x 10, so neither
        // allows a join.
        Assert.False(WallUtils.IsWallJoinAllowedAtEnd(spans[0].Wall, 1));
        Assert.False(WallUtils.IsWallJoinAllowedAtEnd(spans[1].Wall, 0));
        Assert.True(WallUtils.IsWallJoinAllowedAtEnd(spans[2].Wall, 1));
    }

    [Fact]
    public void Grid_lines_that_miss_the_wall_or_run_along_it_leave_it_whole()
    {
        var (doc, wall, levels) = Model();
        var snapshot = new WallJoinSnapshot(wall, doc);
        // One line runs below the wall and one runs parallel to it at y 1. One crosses its line
        // beyond the end at x 40, and one only touches the end at x 30.
        var grids = new List<Curve> { Grid(-5, -5, 40, -5), Grid(0, 1, 30, 1), Grid(40, -5, 40, 5), Grid(30, -5, 30, 5) };

        // With no cut found, the call returns null. It is made here without a transaction, using
        // the default for the last argument.
        Assert.Null(WallSplitter.SplitWallByCurves(doc, wall, snapshot, grids, levels));
    }

    [Fact]
    public void A_sketch_cut_across_a_piece_keeps_the_wall_when_none_of_its_bands_can_be_built()
    {
        var (doc, wall, _) = Model();
        using (var t = new Transaction(doc, "cut"))
        {
            t.Start();
            Sketch sketch = wall.CreateProfileSketch();
            using var scope = new SketchEditScope(doc, "cut");
            scope.Start(sketch.Id);
            // A rectangle from x 5 to 25 and z 4 to 6 in the wall's plane spans past both ends of
            // the 10 to 20 span.
            var corners = new[] { new XYZ(5, 0, 4), new XYZ(25, 0, 4), new XYZ(25, 0, 6), new XYZ(5, 0, 6) };
            for (int i = 0; i < 4; i++) doc.Create.NewModelCurve(Line.CreateBound(corners[i], corners[(i + 1) % 4]), sketch.SketchPlane);
            scope.Commit(null);
            t.Commit();
        }
        // A single span of the wall itself is passed in, with bounds 10, 20, 1 and 11.
        var spans = new List<WallSpan> { new WallSpan(wall, 10, 20, 1, 11) };

        // With no level to host them, the bands above and below the cut cannot be created.
        using (var t = new Transaction(doc, "split"))
        {
            t.Start();
            new WallOpeningBuilder(doc, wall).SplitWallSegments(spans, new WallJoinSnapshot(wall, doc), new List<Level>());
            t.Commit();
        }

        Assert.NotNull(doc.GetElement(wall.Id));
        // The list still holds one entry, and it points at the original wall.
        Assert.Same(wall, Assert.Single(spans).Wall);
    }
}
