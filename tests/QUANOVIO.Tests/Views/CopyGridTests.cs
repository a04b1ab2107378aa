/*
 * Drives GridCopyExternalEventHandler through ExternalEvent to copy grids and levels from a
 * document titled Site into a target document, with callbacks capturing the copy count or the
 * error message. Name clashes are tested both ways. A grid named like an existing one, ignoring
 * case, gets the source title appended. A clashing level is either overwritten in place or added
 * beside it under a suffixed name, depending on the LevelConflictMode.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.CopyGrid;
using Xunit;

namespace QUANOVIO.Tests.Views;

[Collection("Revit session")]
public class CopyGridTests
{
    private readonly Document source = new Document(new Application()) { Title = "Site" };
    private readonly Document target = new Document(new Application());
    /// <summary>
    /// Starts at -1 so a run whose OnCopyDone never fires can be told apart from one that reports
    /// zero copies.
    /// </summary>
    private int copied = -1;
    private string error;

    private void Run(GridCopyExternalEventHandler.ActionType action, IEnumerable<Element> items,
        GridCopyExternalEventHandler.LevelMode mode = GridCopyExternalEventHandler.LevelMode.Rename)
    {
        // Each run sets up a session on the target document before the event is raised.
        new UIApplication(target);
        var handler = new GridCopyExternalEventHandler
        {
            CurrentAction = action, SourceDocument = source, TargetDocument = target,
            SelectedIds = items.Select(e => e.Id).ToList(), LevelConflictMode = mode,
            OnCopyDone = n => copied = n, OnError = m => error = m
        };
        // The assertions read the callbacks right after Run returns, so the handler has already
        // run by then.
        ExternalEvent.Create(handler).Raise();
    }

    private List<T> All<T>(Document doc) where T : Element => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

    [Fact]
    public void Grids_are_copied_and_a_taken_name_gets_the_source_title()
    {
        var a = Grid.Create(source, Line.CreateBound(XYZ.Zero, new XYZ(0, 50, 0))); a.Name = "A";
        var b = Grid.Create(source, Line.CreateBound(new XYZ(20, 0, 0), new XYZ(20, 50, 0))); b.Name = "B";
        // The target already holds "a", which clashes with the source's "A" despite the case; "B"
        // is free.
        Grid.Create(target, Line.CreateBound(new XYZ(5, 0, 0), new XYZ(5, 9, 0))).Name = "a";

        Run(GridCopyExternalEventHandler.ActionType.CopyGrids, new[] { a, b });

        Assert.Null(error);
        Assert.Equal(2, copied);
        // Copies are appended after the existing grid, and only the clashing one gets " - Site",
        // the source document's title.
        Assert.Equal(new[] { "a", "A - Site", "B" }, All<Grid>(target).Select(g => g.Name));
        // The last grid is B, and its end point (20, 50, 0) shows the line is copied unchanged.
        Assert.True(All<Grid>(target).Last().Curve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(20, 50, 0)));
    }

    [Fact]
    public void A_level_clash_is_overwritten_or_added_beside_as_chosen()
    {
        var roof = Level.Create(source, 30); roof.Name = "Roof";
        var old = Level.Create(target, 25); old.Name = "ROOF";

        Run(GridCopyExternalEventHandler.ActionType.CopyLevels, new[] { roof }, GridCopyExternalEventHandler.LevelMode.Overwrite);
        // Overwrite keeps the single level and moves ROOF from 25 to the source elevation of 30,
        // so the name match ignores case here too.
        Assert.Equal((1, 30.0), (All<Level>(target).Count, old.Elevation));

        // The default Rename mode adds a second level named with the source title instead.
        Run(GridCopyExternalEventHandler.ActionType.CopyLevels, new[] { roof });
        Assert.Equal(new[] { "ROOF", "Roof - Site" }, All<Level>(target).Select(l => l.Name));
    }
}
