using App.Failures;
using Xunit;

namespace QUANOVIO.Tests.Batch;

// The name matching Auto Link uses to offer replacement files for a link.
public class LinkMatchTests
{
    [Fact]
    public void Names_match_exactly_by_affix_or_by_likeness_ignoring_case()
    {
        Assert.Equal(FuzzyMatch.MatchKind2.Exact, FuzzyMatch.Match("Tower", "TOWER").Kind);

        // The link name must start or end the longer file name; the score is the share it covers.
        FuzzyMatch.MatchResult affix = FuzzyMatch.Match("door", "old-door");
        Assert.Equal(FuzzyMatch.MatchKind2.Prefix, affix.Kind);
        Assert.Equal(0.5, affix.Score, 6);
        Assert.Equal(FuzzyMatch.MatchKind2.Fuzzy, FuzzyMatch.Match("old-door", "door").Kind);

        // Likeness averages the common subsequence and run over the longer name.
        FuzzyMatch.MatchResult alike = FuzzyMatch.Match("wall", "wal1");
        Assert.Equal(0.75, alike.Score, 6);
        Assert.True(FuzzyMatch.IsAcceptable(alike));
        Assert.False(FuzzyMatch.IsAcceptable(FuzzyMatch.Match("ab", "ac")));

        // With exact matching off (as the relink list asks), the same name is a full likeness.
        Assert.Equal(1.0, FuzzyMatch.Match("tower", "tower", false, false, true).Score);
        Assert.Equal(FuzzyMatch.MatchKind2.None, FuzzyMatch.Match("", "tower").Kind);
    }
}
