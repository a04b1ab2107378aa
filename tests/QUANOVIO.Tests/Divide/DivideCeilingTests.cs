/*
 * Runs the ceiling divide handler on a ceiling made of two rooms. It checks that the handler
 * reports completion without error and replaces the original with exactly one ceiling per room.
 * The handler is called directly with the target ceiling, the grid curves and two callbacks that
 * record the outcome.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.DivideCeiling.Events;
using QUANOVIO.DivideCeiling.Models;
using Xunit;

namespace QUANOVIO.Tests.Divide;

public class DivideCeilingTests
{
    // As with floors: split into one ceiling per room, which the grid cells (Revit's solid engine)
    // leave whole here.
    [Fact]
    public void A_ceiling_of_two_rooms_divided_by_grids_becomes_one_ceiling_per_room()
    {
        var app = new Application(); var doc = new Document(app); var ui = new UIApplication(doc);
        Level level = Level.Create(doc, 0);
        var type = doc.AddElement(new CeilingType { Name = "Board" });
        Ceiling ceiling;
        using (var t = new Transaction(doc, "setup"))
        {
            t.Start();
            // Two separate loops, one starting at x 0 and one at x 20, make a single ceiling of
            // two rooms. Square is the helper from DivideFloorTests.
            ceiling = Ceiling.Create(doc, new List<CurveLoop> { DivideFloorTests.Square(0, 0, 10, 9), DivideFloorTests.Square(20, 0, 10, 9) }, type.Id, level.Id);
            t.Commit();
        }
        // The box is set after creation and places the ceiling between heights 8.9 and 9 across
        // both rooms.
        ceiling.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 8.9), Max = new XYZ(30, 10, 9) };
        string done = null, error = null;
        var handler = new ExecuteDivideCeilingHandler
        {
            TargetCeilings = new List<CeilingData> { new CeilingData(ceiling) },
            SourceGridCurves = new List<Curve> { Line.CreateBound(new XYZ(5, -50, 0), new XYZ(5, 50, 0)), Line.CreateBound(new XYZ(25, -50, 0), new XYZ(25, 50, 0)) },
            OnCompleted = m => done = m,
            OnError = m => error = m,
        };
        // The handler gets its own ExternalEvent before Execute is called directly on it.
        handler.SelfEvent = ExternalEvent.Create(handler);

        handler.Execute(ui);

        Assert.Null(error);
        Assert.NotNull(done);
        List<Ceiling> ceilings = new FilteredElementCollector(doc).OfClass(typeof(Ceiling)).Cast<Ceiling>().ToList();
        // Two ceilings and none with the old id mean the source was deleted and each room became a
        // new element. This holds even though the grid lines at x 5 and x 25 each cross a room.
        Assert.Equal(2, ceilings.Count);
        Assert.DoesNotContain(ceilings, c => c.Id == ceiling.Id);
    }
}
