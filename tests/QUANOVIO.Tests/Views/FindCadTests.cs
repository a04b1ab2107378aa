/*
 * Raises DeleteCADExternalEvent through ExternalEvent for two targets: one existing import and an
 * id the document never held. The listed import is deleted and the unlisted one stays. The missing
 * id is skipped, so the OnCompleted report mentions a count of 1.
 */
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FindCAD.Events;
using QUANOVIO.FindCAD.Models;
using Xunit;

namespace QUANOVIO.Tests.Views;

[Collection("Revit session")]
public class FindCadTests
{
    [Fact]
    public void Delete_removes_the_chosen_imports_and_skips_ids_already_gone()
    {
        var doc = new Document(new Application());
        new UIApplication(doc);
        var keep = doc.AddElement(new ImportInstance(ElementId.InvalidElementId, true));
        var drop = doc.AddElement(new ImportInstance(ElementId.InvalidElementId, false));
        var handler = new DeleteCADExternalEvent
        {
            TargetCADs = new List<CADInfo> { new CADInfo { ElementId = drop.Id }, new CADInfo { ElementId = new ElementId(999999L) } }
        };
        string report = null;
        handler.OnCompleted += (_, text) => report = text;

        ExternalEvent.Create(handler).Raise();

        Assert.Null(doc.GetElement(drop.Id));
        Assert.NotNull(doc.GetElement(keep.Id));
        Assert.Contains("1", report);
    }
}
