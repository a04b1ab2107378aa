using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using App.Geometry;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Column;
using Xunit;

namespace QUANOVIO.Tests.Structure;

/// <summary>Column placement: outlines and labels read from the drawing, matched to column types by name and size.</summary>
[Collection("Revit session")]
public class ColumnTests
{
    private const double Mm = 1 / 304.8;

    internal static FamilySymbol Type(Document doc, Family family, string name, params double[] sizesMm)
    {
        var symbol = doc.AddElement(new FamilySymbol(family) { Name = name });
        for (int i = 0; i < sizesMm.Length; i++)
            symbol.AddParameter(new Parameter("L" + i, StorageType.Double, SpecTypeId.Length)).Set(sizesMm[i] * Mm);
        symbol.Activate();
        return symbol;
    }

    internal static void Pick(object handler, string field, Document doc, string path)
    {
        doc.Link(path, new DWGImportOptions(), null, out ElementId linkId);
        var info = new LinkedFileInfo { FilePath = path, Transform = Transform.Identity, TypeId = doc.GetElement(linkId).GetTypeId() };
        handler.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(handler, info);
    }

    // Placing columns formats sizes through ProjUnits, whose WPF dependency property can't load on Linux; the job is
    // followed here up to what the placement reads: each labelled outline with its size.
    [Fact]
    public void Each_outline_takes_the_label_beside_it_and_its_width_and_depth()
    {
        string path = new Dxf()
            .Rect(0, 0, 600, 600, 2).Text(700, 300, "C1", 7)
            .Rect(3000, 0, 3400, 800, 2).Text(3500, 300, "c 2", 7)
            .Line(0, 5000, 9000, 5000, 2)
            .Save();
        try
        {
            List<ColumnMetrics> metrics = new ColumnEventHandler().ReadCadCandidates(path, 7, 2);
            Assert.Equal(2, metrics.Count);
            ColumnMetrics first = metrics.Single(m => m.Anchor.Text == "C1");
            Assert.Equal(new[] { 300.0, 300, 600, 600 }, new[] { first.CenterX, first.CenterY, first.Width, first.Depth });
            ColumnMetrics second = metrics.Single(m => m.Anchor.Text == "c 2");
            Assert.Equal(new[] { 400.0, 800 }, new[] { second.Width, second.Depth }.OrderBy(v => v));
        }
        finally { File.Delete(path); }
    }
}
