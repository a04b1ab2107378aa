using System.Collections.Generic;
using App.Geometry;
using Xunit;

namespace QUANOVIO.Tests.Structure;

/// <summary>The rule the revision compare of columns, footings, beams and walls rests on: which placed elements belong to the drawing.</summary>
public class RevisionTests
{
    [Fact]
    public void Compare_keeps_the_drawing_s_own_elements_and_asks_for_another_source_only_on_the_primary_side()
    {
        var placed = new List<string> { "/cad/a.dwg", "/CAD/A.DWG", "/cad/b.dwg" };
        Assert.Equal(2, RevisionUtilities.FilterBySource(placed, p => p, "/cad/a.dwg", RevisionSide.Primary, null, "t").Count);
        // The source the workflow picked wins over the drawing's own path.
        Assert.Equal(new[] { "/cad/b.dwg" }, RevisionUtilities.FilterBySource(placed, p => p, "/cad/a.dwg", RevisionSide.Alternate, "/cad/b.dwg", "t"));
        // Nothing from this drawing: the workflow side gets an empty list and asks once for all; the window's
        // own compare asks here, and a cancelled choice ends the compare.
        Assert.Empty(RevisionUtilities.FilterBySource(placed, p => p, "/cad/c.dwg", RevisionSide.Alternate, null, "t"));
        Assert.Null(RevisionUtilities.FilterBySource(placed, p => p, "/cad/c.dwg", RevisionSide.Primary, null, "t"));
    }
}
