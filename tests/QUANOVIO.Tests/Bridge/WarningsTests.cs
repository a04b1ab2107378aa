/*
 * Posts three warnings into an in-memory document and checks how WarningCollector.Collect groups
 * them. Two definitions differ only by surrounding spaces, so they fall into one group, which with
 * two occurrences sorts ahead of the single room warning. Each occurrence lists its failing
 * elements once each, an id with no element gets the category from Strings, and an element met in
 * two warnings is the same object in both groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using RevitBridge;
using Xunit;
using S = Resources.Strings;

namespace QUANOVIO.Tests.Bridge;

/// <summary>The warnings browser (A11) lists what WarningCollector makes of the document's warnings.</summary>
public class WarningsTests
{
    /// <summary>
    /// A fresh Guid per call gives each definition its own id, so two definitions can share a text
    /// and still be told apart.
    /// </summary>
    private static FailureDefinitionId Define(string text)
    {
        var id = new FailureDefinitionId(Guid.NewGuid());
        FailureDefinition.CreateFailureDefinition(id, FailureSeverity.Warning, text);
        return id;
    }

    [Fact]
    public void Warnings_group_by_their_text_most_frequent_first_and_name_their_elements()
    {
        var doc = new Document();
        Level level = Level.Create(doc, 0);
        // The two walls share one line and one level; only their ids matter to the warnings.
        Wall a = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), ElementId.InvalidElementId, level.Id, 10, 0, false, false);
        Wall b = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), ElementId.InvalidElementId, level.Id, 10, 0, false, false);
        FailureDefinitionId overlap = Define("Walls overlap");
        FailureDefinitionId overlapSpaced = Define("  Walls overlap ");
        FailureDefinitionId room = Define("A room is not enclosed");
        // No element is ever created with this id, so it names an element the document lacks.
        var gone = new ElementId(999999L);
        using (var tx = new Transaction(doc, "warn"))
        {
            tx.Start();
            doc.PostFailure(new FailureMessage(room).SetFailingElements(new List<ElementId> { a.Id }));
            doc.PostFailure(new FailureMessage(overlap).SetFailingElements(new List<ElementId> { a.Id, b.Id, a.Id }));
            doc.PostFailure(new FailureMessage(overlapSpaced).SetFailingElements(new List<ElementId> { gone }));
            tx.Commit();
        }

        List<WarningGroup> groups = WarningCollector.Collect(doc);

        Assert.Equal(new[] { "Walls overlap", "A room is not enclosed" }, groups.ConvertAll(g => g.Description));
        WarningGroup walls = groups[0];
        // Occurrences are numbered from 1: the plain overlap warning is 1 and the spaced one,
        // posted after it, is 2.
        Assert.Equal(new[] { 1, 2 }, walls.Occurrences.ConvertAll(o => o.Occurrence));
        // An element named twice in one warning is listed once.
        Assert.Equal(new[] { a.Id.Value, b.Id.Value }, walls.Occurrences[0].Elements.ConvertAll(e => e.ElementId));
        Assert.Equal("Walls", walls.Occurrences[0].Elements[0].CategoryName);
        // An element that no longer exists keeps its id under the fallback category.
        Assert.Equal(S.gs(), walls.Occurrences[1].Elements[0].CategoryName);
        // One element shared by two warnings is looked up once.
        Assert.Same(walls.Occurrences[0].Elements[0], groups[1].Occurrences[0].Elements[0]);
    }
}
