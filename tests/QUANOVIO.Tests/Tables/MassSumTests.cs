/*
 * Raises the mass sum handler through an external event and captures what it reports. OnComputed
 * copies the rows, units and note into fields, which each test reads after Raise. One test selects
 * three walls and checks the rows per type, ordered by type name, followed by a subtotal for the
 * category. The other test raises the handler with nothing selected and follows the cancelled
 * pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.MassSum;
using Xunit;

namespace QUANOVIO.Tests.Tables;

/// <summary>Mass Sum (A33): the handler its window raises sums the selection by category and type.</summary>
[Collection("Revit session")]
public class MassSumTests
{
    private readonly Document doc = new Document();
    private readonly UIApplication ui;
    private List<SumRow> rows;
    private UnitInfo units;
    private string note;
    private readonly MassSumHandler handler;

    public MassSumTests()
    {
        ui = new UIApplication(doc);
        // The tuple assignment stores all three callback arguments at once.
        handler = new MassSumHandler { OnComputed = (r, u, n) => (rows, units, note) = (r, u, n) };
    }

    private Wall Wall(WallType type, double feet) =>
        Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(feet, 0, 0)), type.Id, Level.Create(doc, 0).Id, 10, 0, false, false);

    [Fact]
    public void The_selection_is_summed_per_type_with_a_subtotal_per_category_in_project_units()
    {
        var generic = doc.AddElement(new WallType { Name = "Generic 200" });
        var brick = doc.AddElement(new WallType { Name = "Brick" });
        Wall a = Wall(generic, 10), b = Wall(generic, 5), c = Wall(brick, 3);
        // 10.7639104 sq ft is 1 m², so wall a carries an area of 1 m². Walls b and c have no Area
        // parameter.
        a.AddParameter(new Parameter("Area", StorageType.Double, SpecTypeId.Area)).Set(10.7639104);
        ui.ActiveUIDocument.Selection.SetElementIds(new[] { a.Id, b.Id, c.Id });

        ExternalEvent.Create(handler).Raise();

        Assert.Null(note);
        Assert.Equal(("mm", "m²"), (units.Length, units.Area));
        Assert.Equal(new[] { ("Brick", 1, false), ("Generic 200", 2, false), (rows[2].TypeName, 3, true) },
            rows.Select(r => (r.TypeName, r.Count, r.IsSubtotal)));
        Assert.All(rows, r => Assert.Equal("Walls", r.CategoryName));
        // The lengths are 3, 15 and 18 ft, shown in mm: 3 × 304.8 = 914.4 for Brick, (10 + 5) ×
        // 304.8 = 4572 for Generic 200, and 5486.4 for the subtotal.
        Assert.Equal(new[] { 914.4, 4572.0, 5486.4 }, rows.Select(r => Math.Round(r.LengthDisplay, 6)));
        // Only the type with an area has one; the others say so instead of showing 0.
        Assert.Equal("N/A", rows[0].AreaText);
        Assert.Equal(new[] { 1.0, 1.0 }, rows.Skip(1).Select(r => Math.Round(r.AreaDisplay, 6)));
    }

    [Fact]
    public void With_nothing_selected_a_cancelled_pick_reports_it_and_brings_the_window_back()
    {
        // With nothing selected, the handler hides the window once for a pick and shows it again
        // after the pick is cancelled. note starts as an empty string, so the assertion shows that
        // it was overwritten with the cancel message.
        int hidden = 0, shown = 0;
        handler.OnRequestHide = () => hidden++;
        handler.OnRequestShow = () => shown++;
        note = "";

        ExternalEvent.Create(handler).Raise();

        Assert.Null(rows);
        Assert.Equal(QUANOVIO.Shared.Lang.T("Selection canceled", "선택이 취소되었습니다"), note);
        Assert.Equal(1, hidden);
        Assert.True(shown >= 1);
    }
}
