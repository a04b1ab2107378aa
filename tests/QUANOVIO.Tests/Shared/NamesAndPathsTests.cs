using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Failures;
using QUANOVIO.Shared;
using Xunit;

namespace QUANOVIO.Tests.Shared;

public class NamesAndPathsTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("quanovio-names-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void A_file_stem_is_the_safe_display_name_plus_a_hash_of_the_key()
    {
        string a = DocKey.StemOf(@"c:\jobs\a\tower.rvt", "Tower");
        string b = DocKey.StemOf(@"c:\jobs\b\tower.rvt", "Tower");
        Assert.StartsWith("Tower_", a);
        Assert.NotEqual(a, b);
        Assert.Equal("A_B_" + DocKey.Hash8("k"), DocKey.StemOf("k", "A/B"));
        Assert.Equal("unnamed_" + DocKey.Hash8("k"), DocKey.StemOf("k", "   "));
        Assert.Equal(60 + 9, DocKey.StemOf("k", new string('x', 80)).Length);
        Assert.Null(DocKey.StemOf("", "Tower"));
    }

    [Fact]
    public void Same_project_ignores_case_and_a_trailing_separator()
    {
        string p = Path.Combine(dir, "Tower.rvt");
        Assert.True(DocKey.Same(p, p.ToUpperInvariant()));
        Assert.True(DocKey.Same(dir + Path.DirectorySeparatorChar, dir));
        Assert.True(DocKey.Same(p, Path.Combine(dir, "x", "..", "TOWER.RVT")));
        Assert.False(DocKey.Same(p, Path.Combine(dir, "Tower2.rvt")));
        Assert.False(DocKey.Same(p, " "));
    }

    [Fact]
    public void A_taken_path_gets_the_first_free_number_from_two()
    {
        string plan = Path.Combine(dir, "plan.rvt");
        Assert.Equal(plan, PathHelper.GetAvailableFilePath(plan));
        File.WriteAllText(plan, "");
        Assert.Equal(Path.Combine(dir, "plan (2).rvt"), PathHelper.GetAvailableFilePath(plan));
        File.WriteAllText(Path.Combine(dir, "plan (2).rvt"), "");
        Assert.Equal(Path.Combine(dir, "plan (3).rvt"), PathHelper.GetAvailableFilePath(plan));
    }

    [Fact]
    public void Names_sort_digits_then_latin_then_hangul_then_other_letters_then_symbols()
    {
        var names = new List<string> { "#tag", "Ωmega", "도면", "B1", "10F", "" };
        names.Sort(NaturalComparer.Default);
        Assert.Equal(new[] { "", "10F", "B1", "도면", "Ωmega", "#tag" }, names);
    }

    private static string Touch(string path, DateTime utc)
    {
        File.WriteAllText(path, "");
        File.SetLastWriteTimeUtc(path, utc);
        return path;
    }
}
