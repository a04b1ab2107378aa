/*
 * Drives IdPlusHandler by setting an Action and its input, then calling SafeEvent.RaiseQueued.
 * Results are read from the OnSearchDone and OnError callbacks. One test checks search results and
 * bad input. Another chains Search, CreateDummies and PpaBox so that each step works on the
 * SelectedItems left by the one before. The last checks the filter CreateObjectFilter adds to a
 * view and what a rolled-back edit leaves behind.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.IdPlus;
using QUANOVIO.Shared;
using Xunit;

namespace QUANOVIO.Tests.Geometry;

/// <summary>ID+ (A38): a search finds the id in the current file and in each loaded link, boxed in host coordinates.</summary>
[Collection("Revit session")]
public class IdPlusTests
{
    // A level in the model and one with the same id in a link placed 10 ft east.
    private static (Document doc, Level own, Level linked) Model()
    {
        // Both documents are made without an Application. Their Title is what each match reports
        // as FileName.
        var doc = new Document { Title = "Tower" };
        var site = new Document { Title = "Site" };
        Level own = Level.Create(doc, 0);
        // The first level created in each of two fresh documents has the same id value, which the
        // first test asserts.
        Level linked = Level.Create(site, 0);
        // Only the linked level gets a box, the unit cube at the origin, so HasBox is false for
        // the host's own level.
        linked.BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(1, 1, 1) };
        var type = doc.AddElement(new RevitLinkType(ModelPathUtils.ConvertUserVisiblePathToModelPath("site.rvt")) { LinkedDocument = site });
        // The link instance is moved 10 ft along x, so the cube's min corner becomes (10, 0, 0) in
        // host coordinates.
        RevitLinkInstance.Create(doc, type.Id).Transform = Transform.CreateTranslation(new XYZ(10, 0, 0));
        // The UIApplication is created but not kept, and the handler is never given it directly.
        new UIApplication(doc);
        return (doc, own, linked);
    }

    [Fact]
    public void An_id_is_found_in_the_model_and_its_links_with_the_link_box_moved_into_the_host()
    {
        var (doc, own, linked) = Model();

        List<IdMatch> found = null;
        string error = null;
        var handler = new IdPlusHandler { OnSearchDone = r => found = r, OnError = e => error = e };
        handler.Action = IdPlusAction.Search;
        // The padded text still finds the id, so surrounding spaces are accepted.
        handler.SearchIdText = $" {own.Id.Value} ";
        SafeEvent.Create(handler).RaiseQueued();

        Assert.Equal(own.Id.Value, linked.Id.Value);
        Assert.Null(error);
        // The current file comes first, then the link, and only the linked match has a box.
        Assert.Equal(new[] { ("Tower", true, false), ("Site", false, true) }, found.ConvertAll(m => (m.FileName, m.IsCurrentFile, m.HasBox)));
        Assert.True(found[1].HostMin.IsAlmostEqualTo(new XYZ(10, 0, 0)));

        handler.Action = IdPlusAction.Search;
        // Text that is not a whole number produces an OnError call instead of a result.
        handler.SearchIdText = "12a";
        SafeEvent.Create(handler).RaiseQueued();
        Assert.NotNull(error);
    }

    [Fact]
    public void PPA_box_shows_the_found_element_and_the_dummy_of_the_linked_one_pink_in_the_view()
    {
        var (doc, own, _) = Model();
        doc.ActiveView = doc.AddElement(new ViewPlan { Name = "L1" });
        string error = null;
        var handler = new IdPlusHandler { OnError = e => error = e };
        // Feeding each search result back into SelectedItems makes the later actions work on both
        // matches.
        handler.OnSearchDone = r => handler.SelectedItems = r;
        foreach (var action in new[] { IdPlusAction.Search, IdPlusAction.CreateDummies, IdPlusAction.PpaBox })
        {
            handler.Action = action;
            handler.SearchIdText = own.Id.Value.ToString();
            SafeEvent.Create(handler).RaiseQueued();
        }

        Assert.Null(error);
        // The view ends up with exactly one filter. It holds the host element and the dummy made
        // for the second, linked match.
        var filter = (SelectionFilterElement)doc.GetElement(Assert.Single(doc.ActiveView.GetFilters()));
        Assert.Equal("PPA BOX", filter.Name);
        Assert.Equal(new[] { own.Id, handler.SelectedItems[1].DummyId }, filter.GetElementIds());
        // Of the override, only the projection line colour's red channel at 0xFF is checked.
        Assert.Equal(0xFF, doc.ActiveView.GetFilterOverrides(filter.Id).ProjectionLineColor.Red);
    }

    [Fact]
    public void The_filter_is_replaced_in_a_view_with_a_hidden_category_and_a_roll_back_restores_the_view()
    {
        var doc = new Document { Title = "Tower" };
        Level own = Level.Create(doc, 0);
        var plan = doc.AddElement(new ViewPlan { Name = "L1" });
        var walls = new ElementId(BuiltInCategory.OST_Walls);
        plan.SetCategoryHidden(walls, true);
        doc.ActiveView = plan;
        new UIApplication(doc);

        string error = null;
        var handler = new IdPlusHandler { OnError = e => error = e };
        handler.SelectedItems = new List<IdMatch> { new IdMatch { IsCurrentFile = true, FoundElementId = own.Id } };
        // Running CreateObjectFilter twice still leaves a single filter on the view.
        for (int i = 0; i < 2; i++)
        {
            handler.Action = IdPlusAction.CreateObjectFilter;
            SafeEvent.Create(handler).RaiseQueued();
        }

        Assert.Null(error);
        var filterId = Assert.Single(plan.GetFilters());
        // This filter's override is checked by its projection line colour, with blue at 0xFF.
        Assert.Equal(0xFF, plan.GetFilterOverrides(filterId).ProjectionLineColor.Blue);

        using (var tx = new Transaction(doc, "detach"))
        {
            tx.Start();
            plan.RemoveFilter(filterId);
            plan.SetCategoryHidden(walls, false);
            // The rollback undoes both edits, so the filter, its visibility and the hidden walls
            // category all come back.
            tx.RollBack();
        }
        Assert.Equal(new[] { filterId }, plan.GetFilters());
        Assert.True(plan.GetFilterVisibility(filterId));
        Assert.True(plan.GetCategoryHidden(walls));
    }
}
