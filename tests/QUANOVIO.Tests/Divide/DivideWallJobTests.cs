/*
 * Drives the wall divide handler end to end on a 30 ft wall cut by grid lines at x 10 and x 20. It
 * then checks the counts passed to CompletedCallback, the new wall pieces and the CSV export.
 * Execute is called directly, so everything is checked right after it returns.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace QUANOVIO.Tests.Divide;

public class DivideWallJobTests
{
    [Fact]
    public void Grids_cut_a_wall_into_pieces_and_the_offsets_export()
    {
        var app = new Application(); var doc = new Document(app); var ui = new UIApplication(doc);
        Level level = Level.Create(doc, 0);
        var type = doc.AddElement(new WallType { Name = "Generic 200" });
        Wall wall;
        using (var t = new Transaction(doc, "setup"))
        {
            t.Start();
            wall = Wall.Create(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(30, 0, 0)), type.Id, level.Id, 10, 0, false, false);
            t.Commit();
        }
        // The values -1 and null are sentinels that show whether CompletedCallback and
        // MessageCallback ran at all.
        int divided = -1, kept = -1; List<ElementId> ids = null; string msg = null;
        var h = new QUANOVIO.DivideWall.ExecuteDivideHandler
        {
            SourceWallIds = new List<ElementId> { wall.Id },
            SourceGridCurves = new List<Curve> { Line.CreateBound(new XYZ(10, -5, 0), new XYZ(10, 5, 0)), Line.CreateBound(new XYZ(20, -5, 0), new XYZ(20, 5, 0)) },
            CompletedCallback = (d, k, r, w) => { divided = d; kept = k; ids = r; },
            MessageCallback = m => msg = m,
        };
        h.Execute(ui);
        Assert.Null(msg);
        // One wall divided and none kept. The three returned ids are the pieces that replace the
        // source, which no longer exists.
        Assert.Equal(1, divided);
        Assert.Equal(0, kept);
        Assert.Equal(3, ids.Count);
        Assert.Null(doc.GetElement(wall.Id));
        var lens = ids.Select(i => ((LocationCurve)doc.GetElement(i).Location).Curve.Length).ToList();
        // Each piece is 10 ft long, covering 0 to 10, 10 to 20 and 20 to 30, to six decimal
        // places.
        Assert.All(lens, l => Assert.Equal(10, l, 6));
        Assert.True(h.HasCsvData);
        // A new temporary folder named with a GUID ensures the exported file is the only CSV found
        // there.
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wd" + System.Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(dir);
        Assert.Equal(dir, h.ExportCsvTo(dir));
        var csv = System.IO.File.ReadAllLines(System.IO.Directory.GetFiles(dir, "*.csv").Single());
        // The file has four lines for three pieces, which is one more line than there are pieces.
        Assert.Equal(4, csv.Length);
        
    }
}
