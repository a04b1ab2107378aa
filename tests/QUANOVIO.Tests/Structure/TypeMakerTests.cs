/*
 * Drives the type maker handler through an external event, raising its actions in the same order
 * its window does. The first test writes a drawing of labelled outlines and sets the handler's
 * private CAD path by reflection. It then raises LoadParams, sets the width and depth parameter
 * names, raises Analyze, and finally raises Create. The second test skips the drawing and creates
 * one round candidate directly. Sizes in the tests are in millimetres, while Revit stores lengths
 * in feet, so Mm converts between the two.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.AutoStructure;
using Xunit;

namespace QUANOVIO.Tests.Structure;

/// <summary>Auto Structure / Type Maker (A19): column types made from the sizes and labels of a drawing.</summary>
[Collection("Revit session")]
public class TypeMakerTests
{
    /// <summary>
    /// This is feet per millimetre, since a foot is 304.8 mm, so 600 mm becomes about 1.9685 ft.
    /// </summary>
    private const double Mm = 1 / 304.8;

    [Fact]
    public void Labelled_outlines_become_column_types_named_by_label_with_their_sizes()
    {
        // Draws two outlines, 600 by 600 and 400 by 800, each with a text label to its right.
        // Colour 2 is used for outlines and colour 7 for text, matching the LineColor and
        // TextColor values set on the handler.
        string path = new Dxf()
            .Rect(0, 0, 600, 600, 2).Text(700, 300, "KZA", 7)
            .Rect(5000, 0, 5400, 800, 2).Text(5500, 300, "KZB", 7)
            .Save();
        try
        {
            var doc = new Document(new Application());
            new UIApplication(doc);
            Level.Create(doc, 0);
            var family = doc.AddElement(new Family { Name = "RC Column", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_StructuralColumns) });
            // The template has L0 and L1 both set to 300 mm. It is left out when the made types
            // are counted below.
            FamilySymbol template = ColumnTests.Type(doc, family, "Template", 300, 300);
            var handler = new TypeMakerHandler { Kind = TypeMemberKind.Column, FamilyId = family.Id, TemplateId = template.Id, TextColor = 7, LineColor = 2 };
            var errors = new List<string>();
            handler.ErrorOccurred += errors.Add;
            // cadFilePath is a private field, so reflection is used to point the handler at the
            // temporary drawing that Analyze reads.
            typeof(TypeMakerHandler).GetField("cadFilePath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(handler, path);
            var ev = ExternalEvent.Create(handler);
            // LoadParams runs before WidthParam and DepthParam are set. Analyze then reads the
            // drawing and fills Candidates.
            handler.Action = TypeMakerAction.LoadParams;
            ev.Raise();
            handler.WidthParam = "L0";
            handler.DepthParam = "L1";
            handler.Action = TypeMakerAction.Analyze;
            ev.Raise();

            // ErrorOccurred appends each message to errors, so an empty joined string means no
            // error was raised.
            Assert.Equal("", string.Join("|", errors));
            Assert.Equal(new[] { "KZA", "KZB" }, handler.Candidates.Select(c => c.Label).OrderBy(l => l));
            handler.ToCreate = handler.Candidates;
            handler.Action = TypeMakerAction.Create;
            ev.Raise();

            Assert.Equal("", string.Join("|", errors));
            var made = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s => s.Id != template.Id).ToList();
            Assert.Equal(2, made.Count);
            FamilySymbol c2 = made.Single(s => s.Name.Contains("KZB"));
            // AsDouble returns feet, and dividing by Mm gives millimetres, for example 800 * Mm /
            // Mm = 800. Rounding to 6 places absorbs floating-point error. Sorting the two values
            // means the check does not depend on which side was taken as the width.
            Assert.Equal(new[] { 400.0, 800 }, new[] { c2.LookupParameter("L0").AsDouble() / Mm, c2.LookupParameter("L1").AsDouble() / Mm }.Select(v => System.Math.Round(v, 6)).OrderBy(v => v));
        }
        finally { File.Delete(path); }
    }

    // A round candidate's width is its diameter, so a diameter parameter gets it whole.
    [Fact]
    public void A_round_type_gets_the_full_diameter_in_its_diameter_parameter()
    {
        var doc = new Document(new Application());
        new UIApplication(doc);
        var family = doc.AddElement(new Family { Name = "RC Round Column", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_StructuralColumns) });
        var template = doc.AddElement(new FamilySymbol(family) { Name = "Template" });
        template.AddParameter(new Parameter("Diameter", StorageType.Double, SpecTypeId.Length)).Set(300 * Mm);
        var handler = new TypeMakerHandler { Kind = TypeMemberKind.Column, FamilyId = family.Id, TemplateId = template.Id, WidthParam = "Diameter", Action = TypeMakerAction.Create };
        // The candidate has Width 600 and Round set. The Diameter parameter, which starts at 300
        // on the template, must end up at 600, the whole diameter rather than half of it.
        handler.ToCreate = new List<TypeCandidate> { new TypeCandidate { Label = "RC1", NewName = "RC1", Width = 600, Round = true } };

        ExternalEvent.Create(handler).Raise();

        FamilySymbol made = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Single(s => s.Name == "RC1");
        Assert.Equal(600, System.Math.Round(made.LookupParameter("Diameter").AsDouble() / Mm, 6));
    }
}
