/*
 * Tests the CAD link parts of the Column code: CadLinkMatcher reading block inserts from a
 * generated DXF, RevitServer's loopback TCP line server, and CadLinkMatcher's compare, apply and
 * re-compare cycle with RevitUpdater registered. Rows travel as RowSnapshot whatever their source.
 * The server test writes newline-terminated JSON built from Strings keys and waits on the server's
 * static counter and endpoint list. Each test undoes what it starts, deleting its DXF or tearing
 * down the server or updater in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using App.Geometry;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CheckBoxSelection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QUANOVIO.Column;
using Xunit;
using S = Resources.Strings;

namespace QUANOVIO.Tests.Structure;

/// <summary>
/// Block Link (A31): the drawing's block inserts as the job reads them, placing and comparing them, and the loopback
/// line server that the companion CAD tool talks to. The drawing's insert handles go through a hidden format string,
/// which returns its key here, so placing takes its blocks as the companion tool sends them; the window's steps are
/// followed through the code only.
/// </summary>
[Collection("Revit session")]
public class BlockLinkTests
{
    [Fact]
    public void Each_insert_gives_its_block_position_turn_mirror_and_box()
    {
        // The drawing has two inserts of the 800 x 100 block D1, one at (1000, 2000) turned 90
        // degrees and one at (3000, 0) mirrored by xScale -1. The loose line is not an insert and
        // gives no row.
        string path = new Dxf().Block("D1").Rect(-400, -50, 400, 50, 7).EndBlock()
            .Insert("D1", 1000, 2000, 90)
            .Insert("D1", 3000, 0, 0, xScale: -1)
            .Line(0, 0, 10, 10, 7)
            .Save();
        try
        {
            List<RowSnapshot> rows = CadLinkMatcher.ReadCadBlocks(path);
            Assert.Equal(2, rows.Count);
            Assert.All(rows, r => Assert.Equal("D1", r.Code));
            RowSnapshot turned = rows.Single(r => r.OriginX == 1000);
            Assert.Equal(2000, turned.OriginY);
            // Here Width carries the rotation in radians, while Angle, Offset, Scale and Weight
            // carry the box's minimum x, maximum x, minimum y and maximum y.
            Assert.Equal(Math.PI / 2, turned.Width, 9);
            // IsFixed is false for the unmirrored insert and true for the mirrored one.
            Assert.False(turned.IsFixed);
            // The 800 x 100 box turned a quarter: x 950..1050, y 1600..2400.
            Assert.Equal(new[] { 950.0, 1050, 1600, 2400 }, new[] { turned.Angle, turned.Offset, turned.Scale, turned.Weight }.Select(v => Math.Round(v, 6)));
            Assert.True(rows.Single(r => r.OriginX == 3000).IsFixed);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Polls up to 200 times at 10 ms intervals, about two seconds, then asserts once more so a
    /// timeout fails with the condition false.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(10);
        Assert.True(condition());
    }

    [Fact]
    public void The_companion_server_listens_on_loopback_knows_its_drawings_and_counts_the_rows_they_send()
    {
        var app = new Application();
        new UIApplication(new Document(app));
        // Server starts the listener, and Teardown in finally stops it even when an assertion
        // fails.
        RevitServer.Server(new UIControlledApplication(app));
        try
        {
            // The listener is held in a private static field, read by reflection to check that its
            // bound address is loopback.
            var listener = (TcpListener)typeof(RevitServer).GetField("server", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(IPAddress.IsLoopback(((IPEndPoint)listener.LocalEndpoint).Address));
            // The port in use falls within the server's public range bounds.
            Assert.InRange(RevitServer.Port, RevitServer.portRangeStart, RevitServer.portRangeEnd);

            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, RevitServer.Port);
            // UTF-8 without a byte-order mark plus AutoFlush means each WriteLine reaches the
            // server at once as one complete line.
            var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            string drawing = "/cad/plan.dwg";
            // The first message names the drawing by its full path. The server then lists it by
            // file name and reports Connected only for that full path.
            writer.WriteLine(new JObject { [S.Bcn()] = S.CkG(), [S.CKs()] = drawing }.ToString(Formatting.None));
            WaitFor(() => RevitServer.Endpoints().Contains("plan.dwg"));
            Assert.True(RevitServer.Connected(drawing));
            Assert.False(RevitServer.Connected("/cad/other.dwg"));

            // Rows without a label or a block name are dropped.
            int applied = RevitServer.appliedRowCount;
            var row = new JObject { [S.CKr()] = "1A", [S.Bat()] = "D1", [S.PU()] = 1.0, [S.Pu()] = 2.0, [S.BcT()] = 0.0 };
            var unnamed = new JObject { [S.CKr()] = "", [S.Bat()] = "D1", [S.PU()] = 1.0, [S.Pu()] = 2.0, [S.BcT()] = 0.0 };
            // The two rows differ only in the empty label, so a count that rises by exactly one
            // shows that the unlabelled row was dropped.
            writer.WriteLine(new JObject { [S.Bcn()] = S.CkH(), [S.CKs()] = drawing, [S.MX()] = new JArray(row, unnamed) }.ToString(Formatting.None));
            WaitFor(() => RevitServer.appliedRowCount == applied + 1);

            client.Close();
            // Closing the client removes its endpoint, and the wait confirms that the server
            // noticed the disconnect.
            WaitFor(() => RevitServer.Endpoints().Count == 0);
        }
        finally { RevitServer.Teardown(); }
    }

    [Fact]
    public void Compare_right_after_place_offers_nothing_while_a_copy_loses_its_tags()
    {
        string path = new Dxf().Block("D1").Rect(-400, -50, 400, 50, 7).EndBlock().Insert("D1", 1000, 2000, 90).Insert("D1", 3000, 0).Save();
        // The snapshots match the two inserts, with the first one's 90 degree turn given as a
        // Width of π/2.
        var blocks = new List<RowSnapshot>
        {
            new RowSnapshot { Label = "1A", Code = "D1", OriginX = 1000, OriginY = 2000, Width = Math.PI / 2 },
            new RowSnapshot { Label = "1B", Code = "D1", OriginX = 3000, OriginY = 0 },
        };
        var doc = new Document(new Application());
        new UIApplication(doc);
        Level level = Level.Create(doc, 0);
        var family = doc.AddElement(new Family { Name = "Door", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_GenericModel) });
        var symbol = doc.AddElement(new FamilySymbol(family) { Name = "D1" });
        doc.Link(path, new DWGImportOptions(), null, out ElementId linkId);
        var link = new LinkedFileInfo { FilePath = path, Transform = Transform.Identity, TypeId = doc.GetElement(linkId).GetTypeId() };
        // The group is tied to the level through its UniqueId, and its one PlacedBlock maps block
        // name D1 to the family symbol's UniqueId.
        var group = new PlacementGroup { Title = level.UniqueId };
        group.Placements.Add(new PlacedBlock { Name = "D1", LinkId = symbol.UniqueId });
        // RevitUpdater is given an add-in id before Register, and Unregister in finally undoes the
        // registration.
        RevitUpdater.SetAddInId(new AddInId(Guid.NewGuid()));
        RevitUpdater.Register();
        try
        {
            List<ColumnRevisionRow> rows = CadLinkMatcher.BuildRevisionRows(doc, link, group, blocks, out _);
            // Before anything is placed, both blocks come back as checked rows at match level
            // LowAlt.
            Assert.Equal(2, rows.Count(r => r.typeInfo == MatchLevel.LowAlt && r.IsChecked));
            CadLinkMatcher.ApplyRevisions(doc, link, group, level, rows);
            List<FamilyInstance> placed = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
            Assert.Equal(2, placed.Count);
            // Comparing again right after applying gives no rows, so the placed instances match
            // their blocks.
            Assert.Empty(CadLinkMatcher.BuildRevisionRows(doc, link, group, blocks, out _));

            using (var tx = new Transaction(doc, "Copy"))
            {
                tx.Start();
                ElementId copy = ElementTransformUtils.CopyElement(doc, placed[0].Id, new XYZ(10, 0, 0)).Single();
                tx.Commit();
                // The copy is checked after its own transaction commits, and it carries none of
                // the tags that TagStorage holds for the original.
                Assert.False(TagStorage.HasTags(doc.GetElement(copy)));
            }
        }
        finally
        {
            RevitUpdater.Unregister();
            File.Delete(path);
        }
    }
}
