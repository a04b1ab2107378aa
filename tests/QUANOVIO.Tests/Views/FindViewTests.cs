/*
 * Tests the FindView edit and open handlers by raising them through ExternalEvent. Edit wraps
 * EditElementEventHandler and returns the pair its OnResult callback reports, or "not called" if
 * the callback never fires. Setting a free sheet number succeeds. Reusing another sheet's number
 * is refused with a reason, and the old number is kept. A sheet-name edit on a plan fails and
 * leaves the plan's name alone. An opened sheet becomes the UI's active view.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FindView;
using Xunit;

namespace QUANOVIO.Tests.Views;

[Collection("Revit session")]
public class FindViewTests
{
    private static (bool, string) Edit(ElementId id, EditField field, string value)
    {
        (bool, string) result = (false, "not called");
        var handler = new EditElementEventHandler
        {
            TargetId = id, Field = field, NewValue = value,
            OnResult = (ok, error) => result = (ok, error)
        };
        ExternalEvent.Create(handler).Raise();
        return result;
    }

    [Fact]
    public void A_sheet_number_is_edited_in_the_model()
    {
        var doc = new Document(new Application());
        new UIApplication(doc);
        var sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);

        Assert.Equal((true, null), Edit(sheet.Id, EditField.SheetNumber, "A-101"));
        Assert.Equal("A-101", sheet.SheetNumber);
    }

    [Fact]
    public void A_refused_edit_reports_the_reason_and_keeps_the_old_value()
    {
        var doc = new Document(new Application());
        new UIApplication(doc);
        var first = ViewSheet.Create(doc, ElementId.InvalidElementId);
        var second = ViewSheet.Create(doc, ElementId.InvalidElementId);
        var plan = doc.AddElement(new ViewPlan { Name = "L1" });

        var (ok, error) = Edit(second.Id, EditField.SheetNumber, first.SheetNumber);
        Assert.False(ok);
        Assert.Contains("in use", error);
        // New sheets are numbered in creation order, so the second sheet still shows 2 after its
        // change to the first sheet's number was refused.
        Assert.Equal("2", second.SheetNumber);

        Assert.False(Edit(plan.Id, EditField.SheetName, "X").Item1);
        Assert.Equal("L1", plan.Name);
    }

    [Fact]
    public void An_opened_view_becomes_the_active_view()
    {
        var doc = new Document(new Application());
        var ui = new UIApplication(doc).ActiveUIDocument;
        doc.ActiveView = doc.AddElement(new ViewPlan { Name = "L1" });
        var sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);

        ExternalEvent.Create(new OpenViewEventHandler { TargetView = sheet }).Raise();

        Assert.Same(sheet, ui.ActiveView);
    }
}
