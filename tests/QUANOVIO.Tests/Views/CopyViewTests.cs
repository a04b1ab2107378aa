/*
 * NaturalStringComparer puts null first, compares digit runs by value so "7a" precedes "007b" and
 * "9" precedes "10", and ignores letter case.
 */
using System.Collections.Generic;
using QUANOVIO.CopyView;
using Xunit;

namespace QUANOVIO.Tests.Views;

public class CopyViewTests
{
    [Fact]
    public void View_and_grid_names_sort_by_the_value_of_their_numbers()
    {
        var names = new List<string> { "Plan 10", "plan 9", "Plan 007b", "Plan 7a", "Plan", null, "2" };
        names.Sort(NaturalStringComparer.Instance);
        Assert.Equal(new[] { null, "2", "Plan", "Plan 7a", "Plan 007b", "plan 9", "Plan 10" }, names);
    }
}
