using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CheckBoxSelection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using S = Resources.Strings;

namespace QUANOVIO.Tests.Structure;

/// <summary>
/// Block Link (A31): the drawing's block inserts as the job reads them, and the loopback line server that the
/// companion CAD tool talks to. Placing and revising go through the window and the model's extensible storage,
/// whose schema id is a hidden string, so they are followed through the code only.
/// </summary>
[Collection("Revit session")]
public class BlockLinkTests
{
    [Fact]
    public void Each_insert_gives_its_block_position_turn_mirror_and_box()
    {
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
            Assert.Equal(Math.PI / 2, turned.Width, 9);
            Assert.False(turned.IsFixed);
            // The 800 x 100 box turned a quarter: x 950..1050, y 1600..2400.
            Assert.Equal(new[] { 950.0, 1050, 1600, 2400 }, new[] { turned.Angle, turned.Offset, turned.Scale, turned.Weight }.Select(v => Math.Round(v, 6)));
            Assert.True(rows.Single(r => r.OriginX == 3000).IsFixed);
        }
        finally { File.Delete(path); }
    }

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
        RevitServer.Server(new UIControlledApplication(app));
        try
        {
            var listener = (TcpListener)typeof(RevitServer).GetField("server", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(IPAddress.IsLoopback(((IPEndPoint)listener.LocalEndpoint).Address));
            Assert.InRange(RevitServer.Port, RevitServer.portRangeStart, RevitServer.portRangeEnd);

            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, RevitServer.Port);
            var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            string drawing = "/cad/plan.dwg";
            writer.WriteLine(new JObject { [S.Bcn()] = S.CkG(), [S.CKs()] = drawing }.ToString(Formatting.None));
            WaitFor(() => RevitServer.Endpoints().Contains("plan.dwg"));
            Assert.True(RevitServer.Connected(drawing));
            Assert.False(RevitServer.Connected("/cad/other.dwg"));

            // Rows without a label or a block name are dropped.
            int applied = RevitServer.appliedRowCount;
            var row = new JObject { [S.CKr()] = "1A", [S.Bat()] = "D1", [S.PU()] = 1.0, [S.Pu()] = 2.0, [S.BcT()] = 0.0 };
            var unnamed = new JObject { [S.CKr()] = "", [S.Bat()] = "D1", [S.PU()] = 1.0, [S.Pu()] = 2.0, [S.BcT()] = 0.0 };
            writer.WriteLine(new JObject { [S.Bcn()] = S.CkH(), [S.CKs()] = drawing, [S.MX()] = new JArray(row, unnamed) }.ToString(Formatting.None));
            WaitFor(() => RevitServer.appliedRowCount == applied + 1);

            client.Close();
            WaitFor(() => RevitServer.Endpoints().Count == 0);
        }
        finally { RevitServer.Teardown(); }
    }
}
