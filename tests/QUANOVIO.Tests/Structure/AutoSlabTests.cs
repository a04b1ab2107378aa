/*
 * Builds small models of beams on one level, sets up an AutoSlabHandler the way the window would,
 * raises it through an ExternalEvent and reads back the floors it makes. Outlines reduces each
 * floor's sketch to a bounding box in millimetres, sorted by minimum x, so assertions can check
 * piece counts and extents. The four tests cover a single beam cut into 2 m pieces, merged beams
 * that share an end and cross a column, open ends closed by the extension with joints measured
 * from beam faces, and a secondary beam stopping at a girder's face.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using QUANOVIO.AutoSlab;
using Xunit;

namespace QUANOVIO.Tests.Structure;

/// <summary>Auto Slab (A22): decks over picked beams, made by the handler the window raises.</summary>
[Collection("Revit session")]
public class AutoSlabTests
{
    /// <summary>
    /// Revit's internal length unit is the foot, so one millimetre is 1/304.8 ft; inputs multiply
    /// by Mm and outlines divide by it.
    /// </summary>
    private const double Mm = 1 / 304.8;

    private static (Document doc, FamilySymbol beamType, Level level, FloorType deck) Model()
    {
        var doc = new Document(new Application());
        new UIApplication(doc);
        Level level = Level.Create(doc, 0);
        var family = doc.AddElement(new Family { Name = "Beam", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFraming) });
        var beamType = doc.AddElement(new FamilySymbol(family) { Name = "B300x600" });
        // Revit requires a family symbol to be active before instances of it can be placed.
        beamType.Activate();
        var deck = doc.AddElement(new FloorType { Name = "Deck" });
        return (doc, beamType, level, deck);
    }

    /// <summary>
    /// Coordinates are given in mm at z = 0, and the beam's line runs from (x0, y0) to (x1, y1).
    /// </summary>
    private static FamilyInstance Beam(Document doc, FamilySymbol type, Level level, double x0, double y0, double x1, double y1) =>
        doc.Create.NewFamilyInstance(Line.CreateBound(new XYZ(x0 * Mm, y0 * Mm, 0), new XYZ(x1 * Mm, y1 * Mm, 0)), type, level, StructuralType.Beam);

    /// <summary>Each floor's outline as (min x, max x, min y, max y) in mm.</summary>
    private static List<double[]> Outlines(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>()
            .Select(f => doc.GetElement(f.GetDependentElements(new ElementClassFilter(typeof(Sketch)))[0]) as Sketch)
            .Select(s => s.Profile.Cast<CurveArray>().SelectMany(a => a.Cast<Curve>()).Select(c => c.GetEndPoint(0)).ToList())
            .Select(p => new[] { p.Min(q => q.X) / Mm, p.Max(q => q.X) / Mm, p.Min(q => q.Y) / Mm, p.Max(q => q.Y) / Mm })
            .OrderBy(o => o[0]).ToList();

    [Fact]
    public void A_picked_beam_becomes_two_metre_deck_pieces_around_its_line()
    {
        var (doc, beamType, level, deck) = Model();
        FamilyInstance beam = Beam(doc, beamType, level, 0, 0, 5000, 0);
        // The 500 mm edge offset extends the 0..5000 beam to -500..5500, and the 1000 mm extension
        // sets the deck 1000 mm to each side of the beam line.
        var handler = new AutoSlabHandler
        {
            SelectedBeamIds = new List<ElementId> { beam.Id },
            SelectedTypeId = deck.Id,
            ExtensionMm = 1000,
            EdgeOffsetMm = 500,
            OffsetMm = 100,
            SpanDirectionDeg = 90,
            Action = ApiAction.CreateDecks
        };
        // The floors are read right after Raise, so by then the handler has run.
        ExternalEvent.Create(handler).Raise();

        // 6000 mm from -500 to 5500, cut into three 2000 mm pieces, 1000 mm to each side.
        List<double[]> pieces = Outlines(doc);
        Assert.Equal(3, pieces.Count);
        // The first piece runs from x -500 to 1500 and from y -1000 to 1000, that is, 2000 mm
        // along the beam and 1000 mm to each side.
        Assert.Equal(new[] { -500.0, 1500, -1000, 1000 }, pieces[0].Select(v => System.Math.Round(v, 3)));
        Assert.Equal(5500, pieces[2][1], 3);
        Floor first = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().First();
        Assert.Equal(deck.Id, first.GetTypeId());
        Assert.Equal(level.Id, first.LevelId);
        // The 100 mm offset is stored in feet and checked to 9 decimal places.
        Assert.Equal(100 * Mm, first.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(), 9);
        // The 90 degrees given in SpanDirectionDeg comes back as π/2 radians.
        Assert.Equal(System.Math.PI / 2, first.SpanDirectionAngle, 9);
        // Placed holds one list per deck group, and the single beam gives one list of three
        // pieces.
        Assert.Equal(3, handler.Placed.Single().Count);
        // Action is back to None after the handler runs.
        Assert.Equal(ApiAction.None, handler.Action);
    }

    [Fact]
    public void Merged_decks_skip_edges_at_shared_beam_ends_lose_pieces_on_columns_and_span_the_first_beam_s_way()
    {
        var (doc, beamType, level, deck) = Model();
        FamilyInstance a = Beam(doc, beamType, level, 0, 0, 4000, 0);
        FamilyInstance b = Beam(doc, beamType, level, 4000, 0, 4000, 5000);
        var colFamily = doc.AddElement(new Family { Name = "Column", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_StructuralColumns) });
        var colType = doc.AddElement(new FamilySymbol(colFamily) { Name = "C600" });
        colType.Activate();
        doc.Create.NewFamilyInstance(new XYZ(4000 * Mm, 3000 * Mm, 0), colType, level, StructuralType.Column);
        var handler = new AutoSlabHandler
        {
            SelectedBeamIds = new List<ElementId> { a.Id, b.Id, new ElementId(999999L) },
            SelectedTypeId = deck.Id,
            ExtensionMm = 500,
            EdgeOffsetMm = 1000,
            EdgeOffsetOuterOnly = true,
            CutColumns = true,
            Mode = CreationMode.SelectedBeamsMerged,
            Action = ApiAction.CreateDecks
        };
        ExternalEvent.Create(handler).Raise();

        // Beam a: -1000..4000 (3 pieces, no edge at the shared end); beam b: 0..6000 up from the shared end,
        // whose middle piece holds the column.
        List<double[]> pieces = Outlines(doc);
        Assert.Equal(5, pieces.Count);
        Assert.Equal(-1000, pieces[0][0], 3);
        Assert.Equal(4000, pieces[2][1], 3);
        // Sorted by minimum x, beam a's pieces start at -1000, 1000 and 3000 and beam b's at 3500.
        // Beam b's remaining minimum y values of 0 and 4000 show that the 2000..4000 piece was
        // removed.
        Assert.Equal(new[] { 0.0, 4000 }, pieces.Skip(3).Select(p => System.Math.Round(p[2], 3)).OrderBy(v => v));
        // No remaining piece covers the column point at (4000, 3000).
        Assert.DoesNotContain(pieces, p => p[2] <= 3000 && p[3] >= 3000 && p[0] <= 4000);
        Assert.Single(handler.Skipped);
        // Placed keeps one list per beam in selection order, with 3 pieces for a and 2 for b.
        Assert.Equal(new[] { 3, 2 }, handler.Placed.Select(r => r.Count));
        // All five pieces span at angle 0, along beam a, including the pieces on beam b.
        Assert.All(new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>(), f => Assert.Equal(0, f.SpanDirectionAngle, 9));
    }

    [Fact]
    public void Open_ends_close_by_the_extension_and_joints_measure_from_the_meeting_beam_s_face()
    {
        var (doc, beamType, level, deck) = Model();
        FamilyInstance a = Beam(doc, beamType, level, 0, 0, 4000, 0);
        FamilyInstance b = Beam(doc, beamType, level, 4000, 0, 4000, 5000);
        // Beam a is 200 wide, beam b 300 wide, as their boxes in plan show.
        a.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, -100 * Mm, 0), Max = new XYZ(4000 * Mm, 100 * Mm, 600 * Mm) };
        // Beam b's box spans x 3850..4150, so its face toward beam a is at 3850.
        b.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(3850 * Mm, 0, 0), Max = new XYZ(4150 * Mm, 5000 * Mm, 600 * Mm) };
        var handler = new AutoSlabHandler
        {
            SelectedBeamIds = new List<ElementId> { a.Id, b.Id },
            SelectedTypeId = deck.Id,
            ExtensionMm = 500,
            EdgeOffsetMm = 100,
            CloseOpenEnds = true,
            EdgeFromBeamFace = true,
            Action = ApiAction.CreateDecks
        };
        ExternalEvent.Create(handler).Raise();

        // Beam a: from its open end 100 + 500 back, to 100 past b's face at 3850. Beam b: from 100 past a's
        // face at 100 (so at 0), to 100 + 500 past its open end.
        List<double[]> pieces = Outlines(doc);
        // Beam a's deck reaches y -500 because of the 500 mm extension, and beam b's pieces start
        // at y 0, so y below -400 separates the two decks. This gives -600 = 0 - 100 - 500 and
        // 3950 = 3850 + 100 for a, and 0 = 100 - 100 and 5600 = 5000 + 100 + 500 for b.
        List<double[]> alongA = pieces.Where(p => p[2] < -400).ToList(), alongB = pieces.Except(alongA).ToList();
        Assert.Equal(new[] { -600.0, 3950 }, new[] { alongA.Min(p => p[0]), alongA.Max(p => p[1]) }.Select(v => System.Math.Round(v, 3)));
        Assert.Equal(new[] { 0.0, 5600 }, new[] { alongB.Min(p => p[2]), alongB.Max(p => p[3]) }.Select(v => System.Math.Round(v, 3)));
    }

    [Fact]
    public void A_beam_ending_on_the_span_of_another_stops_at_that_beam_s_face()
    {
        var (doc, beamType, level, deck) = Model();
        FamilyInstance secondary = Beam(doc, beamType, level, 0, 0, 4000, 0);
        FamilyInstance girder = Beam(doc, beamType, level, 4000, -3000, 4000, 3000);
        // Only the girder is given a box, and its face toward the secondary beam is at x 3850.
        girder.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(3850 * Mm, -3000 * Mm, 0), Max = new XYZ(4150 * Mm, 3000 * Mm, 600 * Mm) };
        var handler = new AutoSlabHandler
        {
            SelectedBeamIds = new List<ElementId> { secondary.Id, girder.Id },
            SelectedTypeId = deck.Id,
            ExtensionMm = 1000,
            EdgeOffsetMm = 100,
            CloseOpenEnds = true,
            EdgeFromBeamFace = true,
            Action = ApiAction.CreateDecks
        };
        ExternalEvent.Create(handler).Raise();

        // The secondary beam's deck: from its open end 100 + 1000 back, to 100 past the girder's face at 3850.
        List<double[]> alongSecondary = Outlines(doc).Where(p => System.Math.Round(p[2], 3) == -1000).ToList();
        // With a 1000 mm extension, the secondary deck's pieces are the ones with minimum y
        // exactly -1000. Its ends come out at -1100 = 0 - 100 - 1000 and 3950 = 3850 + 100.
        Assert.Equal(new[] { -1100.0, 3950 }, new[] { alongSecondary.Min(p => p[0]), alongSecondary.Max(p => p[1]) }.Select(v => System.Math.Round(v, 3)));
    }
}
