/*
 * Selects a viewport placed at (1, 2) on a sheet for a plan at scale 50 and raises ViewEditHandler
 * in ReadViewport mode. It then checks that ReadResult holds that centre and scale, and that the
 * handler sets Action back to None after the run.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.ViewEdit;
using Xunit;

namespace QUANOVIO.Tests.Views;

[Collection("Revit session")]
public class ViewEditTests
{
    [Fact]
    public void Reading_the_selected_viewport_keeps_its_centre_and_scale()
    {
        var doc = new Document(new Application());
        var ui = new UIApplication(doc);
        var sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
        var plan = doc.AddElement(new ViewPlan { Name = "L1", Scale = 50 });
        var viewport = Viewport.Create(doc, sheet.Id, plan.Id, new XYZ(1, 2, 0));
        ui.ActiveUIDocument.Selection.SetElementIds(new[] { viewport.Id });
        var handler = new ViewEditHandler { Action = ViewEditAction.ReadViewport };

        ExternalEvent.Create(handler).Raise();

        Assert.Equal((1.0, 2.0, 50), (handler.ReadResult.CenterX, handler.ReadResult.CenterY, handler.ReadResult.Scale));
        Assert.Equal(ViewEditAction.None, handler.Action);
    }
}
