/*
 * Tests CadUnits. MmPerUnit gives millimetres per drawing unit, falling back to the project's
 * length unit for an element that is not a readable drawing, and to 1 for a null element. Symbol
 * names a ratio as a unit, and ToDrawing divides millimetres by the ratio.
 */
using Autodesk.Revit.DB;
using QUANOVIO.Shared;
using Xunit;

namespace QUANOVIO.Tests.Shared;

public class UnitTests
{
    [Fact]
    public void Without_a_readable_drawing_a_cad_type_takes_the_projects_length_unit()
    {
        var doc = new Document();
        Units units = doc.GetUnits();
        units.SetFormatOptions(SpecTypeId.Length, new FormatOptions(UnitTypeId.Meters));
        doc.SetUnits(units);
        Element sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);

        // A sheet is not a drawing, so the project unit of metres gives 1000 mm per unit, compared
        // to six decimal places.
        Assert.Equal(1000.0, CadUnits.MmPerUnit(doc, sheet.Id), 6);
        Assert.Equal(1.0, CadUnits.MmPerUnit((Element)null));
    }

    [Fact]
    public void Drawing_ratios_are_named_and_convert_mm_back_to_drawing_units()
    {
        // A ratio within a small tolerance of 1 gets an empty symbol, just as an unknown ratio
        // such as 300 does.
        Assert.Equal("", CadUnits.Symbol(1.00005));
        Assert.Equal("cm", CadUnits.Symbol(10));
        Assert.Equal("m", CadUnits.Symbol(1000));
        Assert.Equal("in", CadUnits.Symbol(25.4));
        Assert.Equal("ft", CadUnits.Symbol(304.8));
        Assert.Equal("", CadUnits.Symbol(300));
        Assert.Equal(5.0, CadUnits.ToDrawing(5000, 1000));
        // A ratio of 0 leaves the value unchanged rather than dividing by zero.
        Assert.Equal(5000.0, CadUnits.ToDrawing(5000, 0));
    }
}
