/*
 * Builds a wall 20 long and 10 high in an in-memory document, cuts rectangular openings into it,
 * raises the profile handler on it and reads back the wall's sketch. Each test compares that
 * sketch, turned into sorted segment strings, with the outline it expects. An enclosed opening
 * gives an inner loop and overlapping openings give one merged loop. An opening running past an
 * edge gives a notch or a corner cut, and a wall with nothing to convert gets no sketch at all.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.AutoProfile;
using Xunit;

namespace QUANOVIO.Tests.Modify;

/// <summary>
/// Auto Profile (A26) and the sketch cuts of Auto Opening's profile method: the handler the window
/// raises turns the openings hosted by a wall into its profile sketch.
/// </summary>
[Collection("Revit session")]
public class AutoProfileTests
{
    /// <summary>
    /// The wall runs from x = 0 to 20 with height 10 and base offset 0, so its untouched profile is
    /// the rectangle that Rect(0, 0, 20, 10) describes.
    /// </summary>
    private static (Document doc, UIApplication ui, Wall wall) Model()
    {
        var doc = new Document(new Application());
        var ui = new UIApplication(doc);
        Level level = Level.Create(doc, 0);
        var type = doc.AddElement(new WallType { Name = "W200" });
        type.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 0.6, ElementId.InvalidElementId));
        Wall wall;
        using (var t = new Transaction(doc, "setup"))
        {
            t.Start();
            wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(20, 0, 0)), type.Id, level.Id, 10, 0, false, false);
            t.Commit();
        }
        return (doc, ui, wall);
    }

    private static Opening Hole(Document doc, Wall wall, double x0, double z0, double x1, double z1)
    {
        using var t = new Transaction(doc, "hole");
        t.Start();
        // Corners are given as (x, 0, z), which lies in the wall's plane because the wall sits on
        // the X axis; this is why Segments reads only X and Z.
        Opening o = doc.Create.NewOpening(wall, new XYZ(x0, 0, z0), new XYZ(x1, 0, z1));
        t.Commit();
        return o;
    }

    private static ProfileRunOutcome Run(UIApplication ui, Wall wall)
    {
        ProfileRunOutcome outcome = null;
        var handler = new ProfileEventHandler { Action = ProfileAction.Run, WallIds = new List<ElementId> { wall.Id }, OnRun = o => outcome = o };
        // The outcome is read right after Raise, so this relies on the raised event running the
        // handler before Raise returns.
        ExternalEvent.Create(handler).Raise();
        return outcome;
    }

    /// <summary>The wall's profile sketch as segments (x, z)-(x, z), each end pair ordered, whatever their drawing order.</summary>
    private static List<string> Segments(Document doc, Wall wall) =>
        ((Sketch)doc.GetElement(wall.SketchId)).Profile.Cast<CurveArray>().SelectMany(a => a.Cast<Curve>())
            .Select(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }.Select(p => $"({System.Math.Round(p.X, 6)},{System.Math.Round(p.Z, 6)})").OrderBy(e => e, System.StringComparer.Ordinal))
            .Select(e => string.Join("-", e)).OrderBy(e => e, System.StringComparer.Ordinal).ToList();

    /// <summary>
    /// Each edge is written with its ends in the order Segments sorts them to for these inputs.
    /// Ordinal order can differ from numeric order, as the notch test's "(20,10)-(7,10)" shows.
    /// </summary>
    private static List<string> Rect(double x0, double z0, double x1, double z1) => new[]
    {
        $"({x0},{z0})-({x1},{z0})", $"({x1},{z0})-({x1},{z1})", $"({x0},{z1})-({x1},{z1})", $"({x0},{z0})-({x0},{z1})"
    }.ToList();

    [Fact]
    public void An_opening_inside_the_wall_becomes_an_inner_loop_of_its_profile_and_is_removed()
    {
        var (doc, ui, wall) = Model();
        // The hole (4,2)-(7,6) lies fully inside the 20 by 10 outline, so it can only become an
        // inner loop.
        Opening hole = Hole(doc, wall, 4, 2, 7, 6);

        ProfileRunOutcome outcome = Run(ui, wall);

        Assert.Null(outcome.Error);
        Assert.Equal(1, outcome.ConvertedWalls);
        Assert.Null(doc.GetElement(hole.Id));
        Assert.Equal(Rect(0, 0, 20, 10).Concat(Rect(4, 2, 7, 6)).OrderBy(e => e, System.StringComparer.Ordinal), Segments(doc, wall));
    }

    // Overlapping openings are merged into one loop, their union's outline.
    [Fact]
    public void Overlapping_openings_become_one_loop_around_both()
    {
        var (doc, ui, wall) = Model();
        Hole(doc, wall, 4, 2, 7, 6);
        Hole(doc, wall, 6, 4, 9, 8);

        Assert.Equal(1, Run(ui, wall).ConvertedWalls);

        List<string> inner = Segments(doc, wall).Except(Rect(0, 0, 20, 10)).ToList();
        // The union of (4,2)-(7,6) and (6,4)-(9,8) is outlined by eight edges through (4,2),
        // (7,2), (7,4), (9,4), (9,8), (6,8), (6,6) and (4,6). The corners (6,4) and (7,6) fall
        // inside the other opening and must not appear.
        Assert.Equal(8, inner.Count);
        Assert.DoesNotContain(inner, e => e.Contains("(6,4)") || e.Contains("(7,6)"));
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Opening)).ToElements());
    }

    // An opening through the top edge can't be an inner loop: the edge is redrawn around it (a notch).
    [Fact]
    public void An_opening_through_the_top_edge_notches_the_outline()
    {
        var (doc, ui, wall) = Model();
        Opening hole = Hole(doc, wall, 4, 8, 7, 12);

        ProfileRunOutcome outcome = Run(ui, wall);

        Assert.Equal(1, outcome.ConvertedWalls);
        Assert.Null(doc.GetElement(hole.Id));
        // The hole spans z = 8 to 12 on a wall 10 high, so the top edge splits at x = 4 and 7 and
        // dips to z = 8 between them. "(20,10)-(7,10)" puts 20 first because ordinal order sorts
        // "(2" before "(7".
        var expected = new[] { "(0,0)-(0,10)", "(0,0)-(20,0)", "(20,0)-(20,10)", "(0,10)-(4,10)", "(20,10)-(7,10)", "(4,10)-(4,8)", "(4,8)-(7,8)", "(7,10)-(7,8)" };
        Assert.Equal(expected.OrderBy(e => e, System.StringComparer.Ordinal), Segments(doc, wall));
    }

    // Through the top-right corner: the two edges meeting there are redrawn around it (a corner cut).
    [Fact]
    public void An_opening_over_a_corner_cuts_the_corner_out()
    {
        var (doc, ui, wall) = Model();
        Hole(doc, wall, 17, 8, 22, 12);

        Assert.Equal(1, Run(ui, wall).ConvertedWalls);

        // The hole reaches past both x = 20 and z = 10. The right edge therefore stops at z = 8
        // and the top edge at x = 17, and two cut edges join them, six segments in all.
        var expected = new[] { "(0,0)-(0,10)", "(0,0)-(20,0)", "(20,0)-(20,8)", "(0,10)-(17,10)", "(17,10)-(17,8)", "(17,8)-(20,8)" };
        Assert.Equal(expected.OrderBy(e => e, System.StringComparer.Ordinal), Segments(doc, wall));
    }

    [Fact]
    public void A_wall_without_openings_is_skipped_and_gets_no_profile()
    {
        var (doc, ui, wall) = Model();

        ProfileRunOutcome outcome = Run(ui, wall);

        Assert.Equal(1, outcome.SkippedWalls);
        Assert.False(outcome.Rows.Single().Ok);
        // With no opening to convert, the wall's SketchId stays invalid rather than pointing at an
        // outline-only sketch.
        Assert.Equal(ElementId.InvalidElementId, wall.SketchId);
    }
}
