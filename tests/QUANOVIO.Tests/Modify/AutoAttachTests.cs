/*
 * Raises AttachEventHandler through ExternalEvent on a single 10 ft wall and reads the RunOutcome
 * handed to OnRun. Model builds the wall on a level at 0. Slab adds floors whose bounding boxes
 * are set to sit below or above the wall. Run asks for architectural floors only, with no links,
 * and splitting turned on or off as chosen. The tests cover moving the base and top, too little
 * coverage, a cut at a slab edge, and rehosting an insert on a split piece.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.AutoAttach;
using Xunit;

namespace QUANOVIO.Tests.Modify;

/// <summary>Auto Attach (A23): the handler the window raises moves wall bottoms and tops onto the structure.</summary>
[Collection("Revit session")]
public class AutoAttachTests
{
    /// <summary>
    /// The wall runs from 0 to 10 along x with height 10 and no base offset, so it spans z 0 to 10.
    /// </summary>
    private static (Document doc, UIApplication ui, Wall wall, FloorType slab, Level level) Model()
    {
        var doc = new Document(new Application());
        var ui = new UIApplication(doc);
        Level level = Level.Create(doc, 0);
        var wallType = doc.AddElement(new WallType { Name = "W200" });
        var slab = doc.AddElement(new FloorType { Name = "Slab" });
        Wall wall;
        using (var t = new Transaction(doc, "setup"))
        {
            t.Start();
            wall = Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)), wallType.Id, level.Id, 10, 0, false, false);
            t.Commit();
        }
        return (doc, ui, wall, slab, level);
    }

    /// <summary>A floor whose box spans x0..x1 along the wall, y -1..1, z0..z1 (the box is what the attach reads).</summary>
    private static void Slab(Document doc, FloorType type, Level level, double x0, double x1, double z0, double z1)
    {
        var loop = new CurveLoop();
        XYZ[] p = { new XYZ(x0, -1, 0), new XYZ(x1, -1, 0), new XYZ(x1, 1, 0), new XYZ(x0, 1, 0) };
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
        using var t = new Transaction(doc, "slab");
        t.Start();
        // The box is set right after creation, so the floor's z range comes from z0 and z1 rather
        // than from the sketch at z 0. Its y range of -1 to 1 straddles the wall line.
        Floor.Create(doc, new List<CurveLoop> { loop }, type.Id, level.Id).BoundingBox =
            new BoundingBoxXYZ { Min = new XYZ(x0, -1, z0), Max = new XYZ(x1, 1, z1) };
        t.Commit();
    }

    private static RunOutcome Run(UIApplication ui, Wall wall, bool split = false)
    {
        // outcome stays null unless OnRun is called.
        RunOutcome outcome = null;
        var handler = new AttachEventHandler
        {
            Action = AttachAction.Run,
            WallIds = new List<ElementId> { wall.Id },
            Options = new AttachOptions { Kinds = new HashSet<StructKind> { StructKind.ArchFloor }, SplitWall = split, LinkIds = new List<ElementId>() },
            OnRun = o => outcome = o,
        };
        // outcome is read as soon as Raise returns, so these tests depend on the handler having
        // run by then.
        ExternalEvent.Create(handler).Raise();
        return outcome;
    }

    /// <summary>
    /// Reads a double parameter in Revit's internal feet.
    /// </summary>
    private static double P(Wall w, BuiltInParameter p) => w.get_Parameter(p).AsDouble();

    [Fact]
    public void A_wall_bottom_drops_to_the_slab_below_and_its_top_rises_to_the_slab_above()
    {
        var (doc, ui, wall, slab, level) = Model();
        // The lower slab's top is at -1 and the upper slab's bottom is at 12. Both reach past the
        // wall's ends at 0 and 10.
        Slab(doc, slab, level, -1, 11, -1.5, -1);
        Slab(doc, slab, level, -1, 11, 12, 12.5);

        RunOutcome outcome = Run(ui, wall);

        Assert.Null(outcome.Error);
        Assert.Equal(1, outcome.Adjusted);
        // The base drops from 0 to -1 and the top rises from 10 to 12, so the height grows from 10
        // to 13.
        Assert.Equal(-1, P(wall, BuiltInParameter.WALL_BASE_OFFSET), 6);
        Assert.Equal(13, P(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM), 6);
        // The deltas are in millimetres: -1 ft is -304.8 mm at the bottom, and +2 ft is 609.6 mm
        // at the top.
        Assert.Equal(-304.8, outcome.Items[0].BottomDeltaMm, 3);
        Assert.Equal(2 * 304.8, outcome.Items[0].TopDeltaMm, 3);
    }

    // A slab over 40 % of the wall is under the 60 % coverage: the wall is left alone.
    [Fact]
    public void A_slab_covering_too_little_of_the_wall_leaves_it_unchanged_with_a_reason()
    {
        var (doc, ui, wall, slab, level) = Model();
        Slab(doc, slab, level, 6, 11, 12, 12.5);

        RunOutcome outcome = Run(ui, wall);

        Assert.Equal(0, outcome.Adjusted);
        // The skipped item carries a reason, and the wall keeps its height of 10.
        Assert.NotNull(outcome.Items[0].Skip);
        Assert.Equal(10, P(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM), 6);
    }

    /// <summary>
    /// Sorts walls by start x, so the piece nearer the origin comes first.
    /// </summary>
    private static List<Wall> Pieces(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
        .OrderBy(w => ((LocationCurve)w.Location).Curve.GetEndPoint(0).X).ToList();

    // The slab edge at 6.1 lies between the samples at 5.8 and 6.2 (25 samples over 10 ft): the cut is at the edge.
    [Fact]
    public void With_split_on_the_wall_is_cut_where_the_slab_ends_and_only_the_covered_piece_rises()
    {
        var (doc, ui, wall, slab, level) = Model();
        Slab(doc, slab, level, 6.1, 11, 12, 12.5);

        RunOutcome outcome = Run(ui, wall, split: true);

        // Split reports two pieces, and the top is reported as changed.
        Assert.Equal(2, outcome.Items[0].Split);
        Assert.True(outcome.Items[0].TopChanged);
        List<Wall> pieces = Pieces(doc);
        // The first piece ends at the slab edge, x 6.1, to four places.
        Assert.Equal(6.1, ((LocationCurve)pieces[0].Location).Curve.GetEndPoint(1).X, 4);
        // Only the second piece, from 6.1 to 10, rises to the slab bottom at 12, and the first
        // stays at 10.
        Assert.Equal(new[] { 10.0, 12.0 }, pieces.Select(w => System.Math.Round(P(w, BuiltInParameter.WALL_USER_HEIGHT_PARAM), 6)));
    }

    [Fact]
    public void An_insert_hosted_by_a_split_wall_is_placed_again_on_its_piece()
    {
        var (doc, ui, wall, slab, level) = Model();
        Slab(doc, slab, level, 6, 11, 12, 12.5);
        var family = doc.AddElement(new Family { Name = "Hatch", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel) });
        var symbol = doc.AddElement(new FamilySymbol(family) { Name = "H600" });
        symbol.Activate();
        using (var t = new Transaction(doc, "insert"))
        {
            t.Start();
            // The insert sits at x 8, on the part of the wall that lies under the slab.
            doc.Create.NewFamilyInstance(new XYZ(8, 0, 0), symbol, wall, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            t.Commit();
        }

        Run(ui, wall, split: true);

        // After the split, exactly one instance remains. It is hosted by the second piece and
        // keeps its point at x 8.
        FamilyInstance placed = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>());
        Assert.Equal(Pieces(doc)[1].Id, placed.Host.Id);
        Assert.True(((LocationPoint)placed.Location).Point.IsAlmostEqualTo(new XYZ(8, 0, 0)));
    }
}
