using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.AutoSeparate;
using QUANOVIO.Shared;
using Xunit;

namespace QUANOVIO.Tests.Batch;

/// <summary>
/// Auto Separate (A8): picking the parameter lists its values over the model and its links, trimmed, with host counts.
/// The separation itself runs under a progress window and saves copies through Revit (SaveAs), so it is not run here.
/// </summary>
[Collection("Revit session")]
public class AutoSeparateTests
{
    [Fact]
    public void The_values_of_the_chosen_parameter_are_counted_in_the_model_and_its_links()
    {
        var doc = new Document { Title = "Tower" };
        var site = new Document { Title = "Site" };
        foreach (var (d, v) in new[] { (doc, "A"), (doc, " A "), (doc, "B"), (doc, " "), (site, "A"), (site, "C") })
            Level.Create(d, 0).AddParameter(new Parameter("Zone", StorageType.String, SpecTypeId.String.Text)).Set(v);
        var type = doc.AddElement(new RevitLinkType(ModelPathUtils.ConvertUserVisiblePathToModelPath("site.rvt")) { LinkedDocument = site });
        RevitLinkInstance.Create(doc, type.Id);
        new UIApplication(doc);

        List<ValueItem> values = null;
        var handler = new WorksetSeparatorHandler { OnValuesLoaded = (v, none) => values = v };
        handler.Request = HandlerRequest.LoadValues;
        handler.ValueParam = new ParamChoice { Name = "Zone" };
        SafeEvent.Create(handler).RaiseQueued();

        Assert.Equal(new[] { ("A", 3, 2), ("B", 1, 1), ("C", 1, 0) }, values.ConvertAll(i => (i.Value, i.Count, i.HostCount)));
        Assert.Equal((1, 1), (handler.ScannedLinkDocs, handler.LinkOnlyValues));
        Assert.Equal(HandlerRequest.None, handler.Request);
    }
}
