using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.AutoWall;
using Xunit;
using S = Resources.Strings;

namespace QUANOVIO.Tests.Structure;

/// <summary>
/// Auto Wall: walls from pairs of CAD lines and their labels. The drawing's block is the one the program names
/// through its hidden strings (cKV). Revision compare reads the records kept on the walls, whose storage schema id is a
/// hidden string, so it is followed through the code (its path rule is in RevisionTests).
/// </summary>
[Collection("Revit session")]
public class AutoWallTests
{
    private const double Mm = 1 / 304.8;

    private sealed class Model
    {
        public Document Doc;
        public Level Level;
        public WallEventHandler Handler;
        public ExternalEvent Event;
        public List<string> Errors = new List<string>();

        public void Run(WallAction action) { Handler.Action = action; Event.Raise(); }
    }

    /// <summary>A model with a 200 mm wall type "W200", the DXF linked, and the handler as the window leaves it after a CAD pick.</summary>
    private static Model Open(string dxf)
    {
        var m = new Model { Doc = new Document(new Application()) };
        new UIApplication(m.Doc);
        m.Level = Level.Create(m.Doc, 0);
        var type = m.Doc.AddElement(new WallType { Name = "W200" });
        type.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 200 * Mm, ElementId.InvalidElementId));
        m.Doc.Link(dxf, new DWGImportOptions(), null, out ElementId linkId);
        m.Handler = new WallEventHandler();
        m.Handler.ErrorOccurred += m.Errors.Add;
        m.Event = ExternalEvent.Create(m.Handler);
        m.Run(WallAction.LoadData);
        m.Handler.SelectedLevel = m.Level;
        m.Handler.AvailableTypes.Single().IsChecked = true;
        // Picking the CAD in the view is Revit's UI; the pick leaves the instance here.
        typeof(WallEventHandler).GetField("cadInstance", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(m.Handler, m.Doc.GetElement(linkId));
        return m;
    }

    private static string Drawing(double y0, string label, bool mtext = false)
    {
        var dxf = new Dxf().Block(S.cKV())
            .Line(0, y0, 5000, y0, 4)
            .Line(0, y0 + 200, 5000, y0 + 200, 4);
        dxf = mtext ? dxf.MText(2500, y0 + 600, label, 4) : dxf.Text(2500, y0 + 600, label, 4);
        return dxf.EndBlock().Save();
    }

    private static Wall[] Walls(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToArray();

    [Fact]
    public void A_line_pair_with_its_label_becomes_a_wall_of_that_type_on_the_centre_line()
    {
        string path = Drawing(0, "W200");
        try
        {
            Model m = Open(path);
            m.Run(WallAction.PlaceWalls);

            Assert.Empty(m.Errors);
            Wall wall = Assert.Single(Walls(m.Doc));
            Assert.Equal("W200", wall.WallType.Name);
            Curve line = ((LocationCurve)wall.Location).Curve;
            Assert.Equal(100, line.GetEndPoint(0).Y / Mm, 3);
            Assert.Equal(5000, line.Length / Mm, 3);
            Assert.Equal(m.Level.Id, wall.LevelId);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void An_MTEXT_label_loses_its_format_codes_and_a_label_naming_no_type_places_nothing()
    {
        string path = Drawing(0, "{\\fArial|b1;W200}", mtext: true);
        string other = Drawing(0, "W300");
        try
        {
            Model m = Open(path);
            m.Run(WallAction.PlaceWalls);
            Assert.Equal("W200", Assert.Single(Walls(m.Doc)).WallType.Name);

            Model n = Open(other);
            n.Run(WallAction.PlaceWalls);
            Assert.Empty(Walls(n.Doc));
            Assert.Contains(n.Handler.SkippedRows, r => r.Count == 1);
        }
        finally { File.Delete(path); File.Delete(other); }
    }
}
