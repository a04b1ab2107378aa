using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using App.Geometry;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using QUANOVIO.Beam;
using Xunit;

namespace QUANOVIO.Tests.Structure;

/// <summary>Beam placement (A20): beams read from the drawing's lines and labels, tagged, and compared again on revision.</summary>
[Collection("Revit session")]
public class BeamTests
{
    private const double Mm = 1 / 304.8;

    // Placing beams formats sizes through ProjUnits, whose WPF dependency property can't load on Linux: the test takes
    // the beam the handler reads for the mode the window sends, places and tags it as PlaceBeams does, then compares.
    [Fact]
    public void A_rectangular_beam_lies_on_its_two_lines_centreline_and_reads_back_unchanged()
    {
        string path = new Dxf().Line(0, 0, 6000, 0, 2).Line(0, 300, 6000, 300, 2).Text(3000, 400, "G1", 7).Save();
        try
        {
            var doc = new Document(new Application());
            new UIApplication(doc);
            Level level = Level.Create(doc, 0);
            var family = doc.AddElement(new Family { Name = "Beam", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFraming) });
            FamilySymbol type = ColumnTests.Type(doc, family, "G1", 300, 600);
            doc.Link(path, new DWGImportOptions(), null, out ElementId linkId);
            // The window sends Rectangular whenever the H-beam radio is off.
            var handler = new BeamEventHandler { Mode = BeamMode.Rectangular, TextColor = 7, BeamColor = 2 };
            var read = (IEnumerable<BeamEventHandler.Segment>)typeof(BeamEventHandler).GetMethod("CollectSegments", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(handler, new object[] { path, handler.Mode, handler.TextColor, handler.BeamColor });
            BeamEventHandler.Segment segment = read.Single();
            Assert.Equal(new[] { 0.0, 150, 6000, 150, 300 }, new[] { segment.StartX, segment.StartY, segment.EndX, segment.EndY, segment.Width });

            using (var tx = new Transaction(doc, "Place"))
            {
                tx.Start();
                XYZ p0 = new XYZ(segment.StartX * Mm, segment.StartY * Mm, 0), p1 = new XYZ(segment.EndX * Mm, segment.EndY * Mm, 0);
                FamilyInstance beam = doc.Create.NewFamilyInstance(Line.CreateBound(p0, p1), type, level, StructuralType.Beam);
                BeamEventHandler.BeamTag.Save(beam, BeamEventHandler.BeamTag.Create(segment, path, handler.Mode, handler.TextColor, handler.BeamColor, p0, p1, type));
                tx.Commit();
            }

            string error = null;
            handler.ErrorOccurred += m => error = m;
            var link = new LinkedFileInfo { FilePath = path, Transform = Transform.Identity, TypeId = doc.GetElement(linkId).GetTypeId() };
            ((IRevisionMatcher)handler).MatchRevisions(doc, link, RevisionSide.Primary, null);
            Assert.Null(error);
            Assert.Equal(1, handler.MatchedCount);
            Assert.Empty(handler.RevisionRows);
            Assert.False(handler.HasSilentRefresh);
        }
        finally { File.Delete(path); }
    }
}
