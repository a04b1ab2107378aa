using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.AutoOpening;
using Xunit;

namespace QUANOVIO.Tests.Modify;

/// <summary>
/// Auto Opening (A24): the cut OpeningEventHandler hands the picked walls to (the handler itself
/// holds the existing-openings dialog, a window, so it can't load here). Beam bodies come from
/// Revit's geometry engine, which gives none here, so a run stops at "no beam solids"; what runs
/// before it is tested. The profile method's sketch cuts are in AutoProfileTests.
/// </summary>
[Collection("Revit session")]
public class AutoOpeningTests
{
    private static (Document doc, Wall a, Wall b) Model()
    {
        var doc = new Document(new Application());
        new UIApplication(doc);
        Level level = Level.Create(doc, 0);
        var type = doc.AddElement(new WallType { Name = "W200" });
        using var t = new Transaction(doc, "setup");
        t.Start();
        Wall a = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(20, 0, 0)), type.Id, level.Id, 10, 0, false, false);
        Wall b = Wall.Create(doc, Line.CreateBound(new XYZ(0, 10, 0), new XYZ(20, 10, 0)), type.Id, level.Id, 10, 0, false, false);
        doc.Create.NewOpening(a, new XYZ(2, 0, 2), new XYZ(4, 0, 4));
        doc.Create.NewOpening(a, new XYZ(8, 0, 2), new XYZ(9, 0, 4));
        t.Commit();
        return (doc, a, b);
    }

    [Fact]
    public void A_rectangular_run_stops_at_the_missing_beam_bodies_and_cuts_nothing()
    {
        var (doc, a, b) = Model();
        var options = new OpeningOptions { Shape = OpeningShape.Rect, Categories = new List<BuiltInCategory> { BuiltInCategory.OST_StructuralFraming } };

        OpeningCutService.Outcome outcome = OpeningCutService.Run(doc, new List<Wall> { b }, options);

        Assert.Equal(QUANOVIO.Shared.Lang.T(Resources.Strings.Ceb(), Resources.Strings.CeC()), outcome.Error);
        Assert.Equal(0, outcome.Openings);
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(Opening)).GetElementCount());
    }

    // The count the "existing openings" question is asked with: openings hosted by the walls.
    [Fact]
    public void Existing_openings_are_counted_over_the_picked_walls()
    {
        var (doc, a, b) = Model();

        Assert.Equal(2, OpeningCutService.CountExistingOpenings(doc, new List<Wall> { a, b }));
        Assert.Equal(0, OpeningCutService.CountExistingOpenings(doc, new List<Wall> { b }));
    }
}
