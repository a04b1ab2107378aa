/*
 * Tests the floor-dividing tools without running Revit's solid engine. One test has the divide
 * handler split a two-room slab into one floor per room. Another reads the drawing units from a
 * small DXF and builds cutting solids from room loops given in feet. The last two export saved
 * rows to a workbook and read a CAD file that does not exist. Square supplies the closed square
 * loops the slab test sketches its floor with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.DivideFloor.Events;
using QUANOVIO.DivideFloor.Models;
using QUANOVIO.ParameterFill.Handlers;
using Xunit;

namespace QUANOVIO.Tests.Divide;

public class DivideFloorTests
{
    /// <summary>
    /// Builds a closed square at height z with corners taken counterclockwise seen from above; size
    /// 10 at (20, 0) spans x 20 to 30.
    /// </summary>
    internal static CurveLoop Square(double x0, double y0, double size, double z)
    {
        var loop = new CurveLoop();
        XYZ[] p = { new XYZ(x0, y0, z), new XYZ(x0 + size, y0, z), new XYZ(x0 + size, y0 + size, z), new XYZ(x0, y0 + size, z) };
        // The modulo closes the loop: at i = 3 the last corner is joined back to p[0].
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
        return loop;
    }

    // A slab sketched as two separate rooms is first split into one floor per room; cutting each
    // by the grid cells is Revit's solid engine, which gives nothing here, so the rooms stay whole.
    [Fact]
    public void A_floor_of_two_rooms_divided_by_grids_becomes_one_floor_per_room()
    {
        var app = new Application(); var doc = new Document(app); var ui = new UIApplication(doc);
        Level level = Level.Create(doc, 0);
        var type = doc.AddElement(new FloorType { Name = "Slab" });
        Floor floor;
        using (var t = new Transaction(doc, "setup"))
        {
            t.Start();
            floor = Floor.Create(doc, new List<CurveLoop> { Square(0, 0, 10, 0), Square(20, 0, 10, 0) }, type.Id, level.Id);
            t.Commit();
        }
        // The box is set by hand to span both squares, x 0 to 30 and y 0 to 10, with the slab
        // below z 0.
        floor.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(30, 10, 0) };
        string done = null, error = null;
        var handler = new ExecuteDivideHandler
        {
            TargetFloors = new List<FloorData> { new FloorData(floor) },
            SourceGridCurves = new List<Curve> { Line.CreateBound(new XYZ(5, -50, 0), new XYZ(5, 50, 0)) },
            OnCompleted = m => done = m,
            OnError = m => error = m,
        };
        handler.SelfEvent = ExternalEvent.Create(handler);

        handler.Execute(ui);

        Assert.Null(error);
        Assert.NotNull(done);
        // Two floors with the original's id gone shows the slab was replaced by one new floor per
        // room rather than kept and edited.
        List<Floor> floors = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().ToList();
        Assert.Equal(2, floors.Count);
        Assert.DoesNotContain(floors, f => f.Id == floor.Id);
        Assert.All(floors, f => Assert.Equal(type.Id, f.GetTypeId()));
    }

    // CadLoopService.Read formats its extents through ProjUnits, whose WPF properties can't load
    // here, so the DXF goes through the reader and unit lookup that Read uses, and the room loops
    // it keeps are handed to BuildSolids.
    [Fact]
    public void The_drawing_units_give_the_scale_and_each_room_loop_becomes_a_cutting_solid()
    {
        string path = Path.Combine(Path.GetTempPath(), "divide-" + Guid.NewGuid().ToString("N") + ".dxf");
        // A header-only DXF: $INSUNITS is stored with group code 70, and the assertions below show
        // that value 6 reads as metres with a factor of 1000.
        File.WriteAllText(path, "0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n6\n0\nENDSEC\n0\nEOF\n");
        try
        {
            ACadSharp.CadDocument doc = ACadSharp.IO.DxfReader.Read(path);
            Assert.Equal(1000.0, CadLoopService.GetInsUnitsFactor(doc, out string unit));
            Assert.Equal("Meters", unit);
        }
        finally { File.Delete(path); }

        // Metres to feet: 1000 mm / 304.8 mm per foot is about 3.2808 ft.
        double m = 1000 / 304.8;
        var set = new CadLoopSet();
        // Two 3 m square rooms starting at x 0 and x 5 m, so a 2 m gap keeps them apart.
        foreach (double x0 in new[] { 0.0, 5.0 })
            set.Outers.Add(new List<XYZ> { new XYZ(x0 * m, 0, 0), new XYZ((x0 + 3) * m, 0, 0), new XYZ((x0 + 3) * m, 3 * m, 0), new XYZ(x0 * m, 3 * m, 0) });
        var extent = new BoundingBoxXYZ { Min = new XYZ(-1, -1, 0), Max = new XYZ(30, 30, 1) };
        List<Solid> solids = CadLoopService.BuildSolids(set, extent, -10, 10, out int failed, out string report);

        Assert.Equal(2, solids.Count);
        Assert.Equal(0, failed);
        BoundingBoxXYZ box = solids[0].GetBoundingBox();
        // The solids run from -10 to 10, so each is 20 ft tall whatever the loops' own z.
        Assert.Equal(20.0, box.Max.Z - box.Min.Z, 6);
        // The room's 3 m width comes back as 3 × 3.2808, about 9.8425 ft.
        Assert.Equal(3 * m, box.Max.X - box.Min.X, 6);
    }

    // The rows a run saved (where AutoExportCsv writes them) are exported by a new window's handler
    // as a workbook that exists.
    [Fact]
    public void The_saved_rows_export_as_a_workbook()
    {
        // The path under ApplicationData where the saved rows are read from; its folder may not
        // exist yet, so it is created first.
        string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), "auto");
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.GetDirectoryName(saved));
        File.WriteAllText(saved, "Index,Area\n1,12.5\n");
        try
        {
            // A fresh handler with no run behind it still exports, since it reads the rows from
            // the saved file.
            string book = new ExecuteDivideHandler().ExportCsvTo(dir);
            Assert.EndsWith(".xlsx", book);
            Assert.True(File.Exists(book));
        }
        finally { File.Delete(saved); Directory.Delete(dir, true); }
    }

    [Fact]
    public void A_missing_CAD_file_gives_an_empty_set_that_says_why()
    {
        CadLoopSet set = CadLoopService.Read(new CadPick { FilePath = Path.Combine(Path.GetTempPath(), "none.dxf") }, 1);
        // An unreadable path yields no loops, and Diag carries the reason instead of an exception.
        Assert.Equal(0, set.LoopCount);
        Assert.False(string.IsNullOrEmpty(set.Diag));
    }
}
