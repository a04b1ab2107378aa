using System.Linq;
using Autodesk.Revit.DB;
using QUANOVIO.SheetEdit.Handlers;
using Xunit;
using Strings = Resources.Strings;

namespace QUANOVIO.Tests.Tables;

/// <summary>
/// Sheet Edit (A35). Its request handler reports every result through the window's view model, which marshals to
/// WPF's dispatcher and can't load here; the sheet jobs (create, delete, retitle, apply, activate) are followed
/// through the code. What runs here is the row the handler builds for each sheet it loads. The Excel export and
/// import (SheetEdit/Helpers/ExcelHelper) wait on QUANOVIO.SchedulePlus.ExcelHelper.
/// </summary>
public class SheetEditTests
{
    [Fact]
    public void A_sheet_row_shows_its_title_block_the_scales_of_its_views_and_the_chosen_parameters()
    {
        var doc = new Document();
        var family = doc.AddElement(new Family { Name = "A1 Frame", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_TitleBlocks) });
        var symbol = doc.AddElement(new FamilySymbol(family) { Name = "Landscape" });
        ViewSheet sheet = ViewSheet.Create(doc, symbol.Id);
        sheet.SheetNumber = "A-101";
        sheet.Name = "Plans";
        sheet.AddParameter(new Parameter("Drawn By", StorageType.String)).Set("KM");
        foreach (int scale in new[] { 50, 100, 50 })
        {
            View3D view = View3D.CreateIsometric(doc, ElementId.InvalidElementId);
            view.Scale = scale;
            Viewport.Create(doc, sheet.Id, view.Id, XYZ.Zero);
        }
        ViewSheet bare = ViewSheet.Create(doc, ElementId.InvalidElementId);

        var handler = new SheetEditRequestHandler();
        SheetRowInfo row = handler.BuildRowInfo(doc, sheet, new[] { "Drawn By", "Checked By" });
        SheetRowInfo empty = handler.BuildRowInfo(doc, bare, null);

        Assert.Equal((sheet.Id, "A-101", "Plans"), (row.SheetId, row.SheetNumber, row.SheetName));
        Assert.Equal("A1 Frame" + Strings.cM() + "Landscape", row.TitleblockName);
        // Repeated scales count once, ordered as text.
        Assert.Equal(Strings.afx() + "100" + Strings.Bz() + Strings.afx() + "50", row.Scales);
        Assert.Equal(new[] { ("Drawn By", "KM"), ("Checked By", Strings.p()) }, row.ExtraParams.Select(p => (p.Key, p.Value)));
        Assert.Equal((Strings.gs(), 0), (empty.Scales, empty.ExtraParams.Count));
    }
}
