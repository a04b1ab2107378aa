using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using QUANOVIO.SheetEdit.Handlers;
using QUANOVIO.SheetEdit.Helpers;
using QUANOVIO.SheetEdit.ViewModels;
using Xunit;
using Strings = Resources.Strings;

namespace QUANOVIO.Tests.Tables;

/// <summary>
/// Sheet Edit (A35). Its request handler reports every result through the window's view model, which marshals to
/// WPF's dispatcher and can't load here; the sheet jobs (create, delete, retitle, apply, activate) are followed
/// through the code. What runs here is the row the handler builds for each sheet it loads, and the Excel import
/// (SheetEdit/Helpers/ExcelHelper). The export writes its workbook through SpreadsheetFile, whose XML comes from
/// hidden strings, so the file it writes can't be read back here: the import reads the same rows as CSV instead.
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

    [Fact]
    public void Importing_the_rows_the_export_writes_changes_nothing_and_creates_only_the_sheets_added_to_the_file()
    {
        // The sheet table as the view model builds it, with one active parameter.
        var table = new DataTable();
        foreach (string column in new[] { SheetEditViewModel.COL_ID, SheetEditViewModel.COL_NUMBER, SheetEditViewModel.COL_NAME,
            SheetEditViewModel.COL_TITLEBLOCK, SheetEditViewModel.COL_SCALE, "Drawn By" })
            table.Columns.Add(column);
        table.Rows.Add("101", "A-101", "Plans", "A1 Frame : Landscape", "1 : 100", "KM");
        table.Rows.Add("102", "A-102", "Sections", "A1 Frame : Landscape", "", "");
        string path = Path.Combine(Path.GetTempPath(), "sheetedit-" + Guid.NewGuid().ToString("N") + ".csv");

        // The export's headers, sheets, blank row, notes row and hint row in each language, then a sheet the user adds.
        foreach (string[] written in new[]
        {
            new[] { "시트 번호,시트 이름,타이틀블록 (수정불가),배치된 뷰 (수정불가),Drawn By,[ID]",
                "* 시트 번호가 비어있는 행을 추가하면 시트 생성 (시트 이름·타이틀블록도 함께 입력),* 시트 번호가 채워진 행을 Excel에서 삭제하면 해당 행(시트) 삭제",
                "시트 번호 수정,시트 이름 수정,시트별 서로 다른 타이틀블록으로 변경 가능,,," },
            new[] { "Sheet Number,Sheet Name,Titleblock (locked),Placed Views (locked),Drawn By,[ID]",
                "* In ▼신규추가 rows: blank Sheet Number = create new sheet (name/titleblock too),* Deleting a row with a Sheet Number from Excel deletes that sheet",
                "Edit sheet number,Edit sheet name,Can change titleblock per sheet,,," },
        })
        {
            File.WriteAllLines(path, new[] { written[0], "A-101,Plans,A1 Frame : Landscape,1 : 100,KM,101",
                "A-102,Sections,A1 Frame : Landscape,,,102", "", written[1], written[2], "A-103,Details,,,," });
            ExcelImportResult result = ExcelHelper.ImportFromExcel(path, table, new HashSet<string>());

            Assert.Null(result.Error);
            Assert.Empty(result.Changes);
            Assert.Equal(new[] { ("A-103", "Details") }, result.NewSheets.Select(n => (n.SheetNumber, n.SheetName)));
        }
    }
}
