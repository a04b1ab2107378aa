/*
 * Places independent tags at given head points in a plan view at scale 100 and calls
 * TagAlignService.Align directly, then checks the head coordinates it leaves behind. The cases are
 * top alignment, zigzag rows, even distribution, and refusal of a lone tag.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using QUANOVIO.AutoTag;
using Xunit;

namespace QUANOVIO.Tests.Modify;

/// <summary>
/// Auto Tag (A30): the arrangement the handler's Run action hands to TagAlignService (the handler
/// itself waits on the FilterPlus window, see AutoTagTests.Full.cs).
/// </summary>
public class AutoTagTests
{
    private static (Document doc, List<Element> tags) Tags(params (double x, double y)[] heads)
    {
        var doc = new Document(new Application());
        var view = doc.AddElement(new ViewPlan { Name = "Plan", Scale = 100 });
        var tags = heads.Select(h => (Element)doc.AddElement(new IndependentTag(new List<Reference>(), new XYZ(h.x, h.y, 0)) { OwnerViewId = view.Id })).ToList();
        return (doc, tags);
    }

    /// <summary>
    /// Reads one coordinate of each head in the order the tags were created, rounded to six places
    /// so floating-point noise does not fail the comparison.
    /// </summary>
    private static double[] Heads(List<Element> tags, System.Func<XYZ, double> axis) =>
        tags.Select(t => System.Math.Round(axis(((IndependentTag)t).TagHeadPosition), 6)).ToArray();

    [Fact]
    public void Align_top_brings_every_head_to_the_highest_one_and_keeps_them_across()
    {
        var (doc, tags) = Tags((0, 0), (5, 2), (10, 1));

        TagAlignOutcome outcome = TagAlignService.Align(doc, tags, new TagAlignOptions { Op = TagOp.AlignTop });

        Assert.Null(outcome.Error);
        // Moved is 3 even though the tag at (5,2) already sits on the top line.
        Assert.Equal(3, outcome.Moved);
        Assert.Equal(new[] { 2.0, 2.0, 2.0 }, Heads(tags, p => p.Y));
        Assert.Equal(new[] { 0.0, 5.0, 10.0 }, Heads(tags, p => p.X));
    }

    // Zigzag drops every second head (ordered across) by one row, 1.4 x 0.0115 ft x the view scale.
    [Fact]
    public void Zigzag_drops_every_second_head_one_row_below_the_line()
    {
        var (doc, tags) = Tags((10, 1), (0, 0), (5, 2));

        TagAlignService.Align(doc, tags, new TagAlignOptions { Op = TagOp.AlignTop, Zigzag = true });

        // 0.0114829... x 100 x 1.4 is about 1.6076, so the dropped head ends near 0.3924. Ordered
        // across, the tags run (0,0), (5,2), (10,1), so (5,2), the third tag created, is the
        // second head and the one dropped.
        double row = 0.011482939632545932 * 100 * 1.4;
        Assert.Equal(new[] { 2.0, 2.0, System.Math.Round(2 - row, 6) }, Heads(tags, p => p.Y));
    }

    [Fact]
    public void Distribute_keeps_the_end_heads_and_spaces_the_inner_ones_evenly()
    {
        var (doc, tags) = Tags((0, 0), (1, 3), (10, 1));

        TagAlignService.Align(doc, tags, new TagAlignOptions { Op = TagOp.DistributeH });

        // The end heads stay at x = 0 and 10 and the middle one moves from 1 to 5, while every Y
        // value is left as it was.
        Assert.Equal(new[] { 0.0, 5.0, 10.0 }, Heads(tags, p => p.X));
        Assert.Equal(new[] { 0.0, 3.0, 1.0 }, Heads(tags, p => p.Y));
    }

    [Fact]
    public void A_single_tag_is_refused_and_stays_put()
    {
        var (doc, tags) = Tags((3, 4));

        TagAlignOutcome outcome = TagAlignService.Align(doc, tags, new TagAlignOptions { Op = TagOp.AlignLeft });

        // A single tag gives an error and nothing is moved.
        Assert.NotNull(outcome.Error);
        Assert.Equal(0, outcome.Moved);
        Assert.Equal(new[] { 3.0 }, Heads(tags, p => p.X));
    }
}
