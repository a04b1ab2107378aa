using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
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
public class AutoSeparateJobTests
{
    private static void Walls(Document doc, params string[] zones)
    {
        Level level = Level.Create(doc, 0);
        foreach (string z in zones)
        {
            Wall w = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), ElementId.InvalidElementId, level.Id, 10, 0, false, false);
            w.AddParameter(new Parameter("Zone", StorageType.String)).Set(z);
        }
    }

    [Fact]
    public void The_split_values_are_counted_in_the_model_and_its_links_and_link_only_values_are_marked()
    {
        var app = new Application();
        var host = new Document(app) { PathName = Path.Combine(Path.GetTempPath(), "host.rvt") };
        new UIApplication(host);
        Walls(host, "A", "A ", "B", "");
        var linkDoc = new Document(app);
        Walls(linkDoc, "A", "C");
        var type = host.AddElement(new RevitLinkType(ModelPathUtils.ConvertUserVisiblePathToModelPath("link.rvt")) { LinkedDocument = linkDoc });
        host.AddElement(new RevitLinkInstance(type.Id));

        var handler = new WorksetSeparatorHandler();
        List<ParamChoice> choices = null;
        List<ValueItem> values = null;
        handler.OnParamsLoaded = l => choices = l;
        handler.OnValuesLoaded = (l, none) => values = l;
        string error = null;
        handler.OnError = e => error = e;
        var ev = SafeEvent.Create(handler);

        handler.Request = HandlerRequest.LoadParams;
        ev.Raise();
        // The two built-in choices always lead the list.
        Assert.Equal(new[] { -1010106, -1001203 }, choices.Take(2).Select(c => c.BuiltInParameterId));

        handler.ValueParam = new ParamChoice { Name = "Zone" };
        handler.Request = HandlerRequest.LoadValues;
        ev.Raise();

        Assert.Null(error);
        // Values are trimmed and blanks are left out; a value found only in a link is marked link-only.
        Assert.Equal(new[] { "A", "B", "C" }, values.Select(v => v.Value));
        Assert.Equal(new[] { 3, 1, 1 }, values.Select(v => v.Count));
        Assert.Equal(new[] { 2, 1, 0 }, values.Select(v => v.HostCount));
        Assert.Equal(new[] { false, false, true }, values.Select(v => v.LinkOnly));
        Assert.Equal((1, 1), (handler.ScannedLinkDocs, handler.LinkOnlyValues));
        Assert.Equal(HandlerRequest.None, handler.Request);
    }
}
