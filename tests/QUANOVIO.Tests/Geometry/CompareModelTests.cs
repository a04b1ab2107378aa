using System.IO;
using System.Linq;
using App.Geometry;
using QUANOVIO.CompareModel;
using Xunit;

namespace QUANOVIO.Tests.Geometry;

public class CompareModelTests
{
    static ElementEntry Wall(long id, double x0, double x1, double volume, long typeId = 7, long categoryId = -2000011) => new()
    {
        Id = id, CategoryId = categoryId, Category = "Walls", TypeId = typeId, TypeName = "Generic " + typeId,
        Volume = volume, Pts = new[] { x0, 0, 0, x1, 0, 0 },
    };

    // Size and move rows format their amounts through ProjUnits, whose WPF statics don't load on Linux: the cases here stay
    // on the paths that decide whether a row is written at all.
    [Fact]
    public void Comparing_two_catalogs_reports_retyped_recategorized_added_and_deleted_elements_and_ignores_small_or_one_end_moves()
    {
        var pair = new FilePair { IsHost = true, PathA = "/m/a.rvt", PathB = "/m/b.rvt", Match = PairMatch.Host };
        var a = new ElementCollector();
        var b = new ElementCollector();
        a.Values[1] = Wall(1, 0, 10, 5); b.Values[1] = Wall(1, 0.0015, 10.0015, 5);   // moved 0.5 mm: within 10 mm
        a.Values[3] = Wall(3, 0, 10, 5); b.Values[3] = Wall(3, 0, 10, 9, 8);          // retyped: no size row
        a.Values[4] = Wall(4, 0, 10, 5); b.Values[4] = Wall(4, 0, 12, 5);             // stretched at one end: not moved
        a.Values[5] = Wall(5, 0, 10, 5);                                                // deleted
        b.Values[6] = Wall(6, 0, 10, 5);                                                // added
        a.Values[7] = Wall(7, 0, 10, 5); b.Values[7] = Wall(7, 10, 0, 5);             // flipped: not moved
        a.Values[8] = Wall(8, 0, 10, 5); b.Values[8] = Wall(8, 0, 10, 5, 9, -2000032); // other category: that row alone

        var rows = CompareEngine.CompareSnapshots(pair, a, b, new CompareOptions { Size = true, Location = true });

        Assert.Equal(CompareEngine.DiffLabels.Type, rows.Single(r => r.Id == 3).Kind);
        Assert.Equal(CompareEngine.DiffLabels.Deleted, rows.Single(r => r.Id == 5).Kind);
        Assert.Equal(CompareEngine.DiffLabels.Added, rows.Single(r => r.Id == 6).Kind);
        Assert.Equal(CompareEngine.DiffLabels.Category, rows.Single(r => r.Id == 8).Kind);
        Assert.DoesNotContain(rows, r => r.Id == 1 || r.Id == 4 || r.Id == 7);
        Assert.All(rows, r => Assert.Equal("b.rvt", r.File));
    }

    [Fact]
    public void Files_pair_by_exact_then_partial_then_fuzzy_name_and_leftovers_stay_unchecked()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string F(string name) { string p = Path.Combine(dir, name); File.WriteAllText(p, name); return p; }
        var a = new[] { F("tower.rvt"), F("hospital_v2.rvt"), F("podium.rvt"), F("zzz.rvt") }.ToList();
        Directory.CreateDirectory(Path.Combine(dir, "b"));
        string G(string name) { string p = Path.Combine(dir, "b", name); File.WriteAllText(p, name); return p; }
        var b = new[] { G("tower_b.rvt"), G("hospital_v3.rvt"), G("podium.rvt"), G("tower.rvt") }.ToList();

        var pairs = CompareEngine.MatchFileLists(a, b, true, true, true);

        Assert.Equal(PairMatch.Exact, pairs.Single(p => p.PathA == a[0]).Match);
        Assert.Equal(b[3], pairs.Single(p => p.PathA == a[0]).PathB);
        Assert.Equal(PairMatch.Fuzzy, pairs.Single(p => p.PathA == a[1]).Match);
        Assert.Equal(PairMatch.Exact, pairs.Single(p => p.PathA == a[2]).Match);
        Assert.False(pairs.Single(p => p.PathA == a[3]).IsChecked);
        Assert.False(pairs.Single(p => p.PathB == b[0]).IsChecked);   // tower_b lost "tower" to the exact match

        // With fuzzy matching off, hospital_v2 and hospital_v3 stay apart.
        Assert.DoesNotContain(CompareEngine.MatchFileLists(a, b, true, true, false), p => p.PathA == a[1] && p.PathB != null);
    }
}
