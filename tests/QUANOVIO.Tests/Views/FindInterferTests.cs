using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FindInterfer.Events;
using QUANOVIO.FindInterfer.Models;
using QUANOVIO.Shared;
using Xunit;

namespace QUANOVIO.Tests.Views;

/// <summary>
/// Find Interfer (A14): a run queues the host ids and the ids chosen in each link (by its positional key) and reports
/// when done. The overlaps themselves come from Revit's solid booleans, which the stand-in leaves empty.
/// </summary>
[Collection("Revit session")]
public class FindInterferTests
{
    [Fact]
    public void A_run_checks_the_host_ids_and_the_chosen_ids_of_links_that_are_loaded_then_reports()
    {
        var doc = new Document { Title = "Tower" };
        var site = new Document { Title = "Site" };
        var type = doc.AddElement(new RevitLinkType(ModelPathUtils.ConvertUserVisiblePathToModelPath("site.rvt")) { LinkedDocument = site });
        RevitLinkInstance link = RevitLinkInstance.Create(doc, type.Id);
        new UIApplication(doc);
        var chosen = new Dictionary<string, List<ElementId>>
        {
            [InterferRunHandler.BuildLinkKeys(LinkTree.Collect(doc))[0]] = new List<ElementId> { Level.Create(site, 0).Id },
            [link.Id.Value + "|Gone"] = new List<ElementId> { new ElementId(7L) },
        };

        InterferProgress progress = null;
        InterferResult result = null;
        var handler = new InterferRunHandler { OnProgress = p => progress = p, OnCompleted = r => result = r };
        handler.Event = SafeEvent.Create(handler);
        handler.Start(new List<ElementId> { Level.Create(doc, 0).Id, Level.Create(doc, 3).Id }, chosen, new InterferOptions());

        Assert.Equal((3, 3), (progress.Done, progress.Total));
        Assert.False(handler.IsRunning);
        Assert.Equal(("Tower", null, false), (result.DocTitle, result.Error, result.Cancelled));
        Assert.Empty(result.Hits);
    }
}
