/*
 * Tests for the shared naming and path helpers: file stems built from a display name and a key
 * hash, comparison of project paths, free file names, picking one file per folder, natural name
 * order, and folder scans that skip Revit backups. Tests that touch the disk work in a temporary
 * folder owned by the test instance. Times are set explicitly with Touch so that the picks do not
 * depend on when the files were written.
 */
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
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("quanovio-names-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void A_file_stem_is_the_safe_display_name_plus_a_hash_of_the_key()
    {
        string a = DocKey.StemOf(@"c:\jobs\a\tower.rvt", "Tower");
        string b = DocKey.StemOf(@"c:\jobs\b\tower.rvt", "Tower");
        Assert.StartsWith("Tower_", a);
        Assert.NotEqual(a, b);
        // The slash in the name becomes an underscore, and the hash comes from the key alone, so
        // the stem is the name, an underscore, then Hash8 of the key.
        Assert.Equal("A_B_" + DocKey.Hash8("k"), DocKey.StemOf("k", "A/B"));
        Assert.Equal("unnamed_" + DocKey.Hash8("k"), DocKey.StemOf("k", "   "));
        // An 80-character name is held to 60 characters, and the underscore and hash add the other
        // 9.
        Assert.Equal(60 + 9, DocKey.StemOf("k", new string('x', 80)).Length);
        Assert.Null(DocKey.StemOf("", "Tower"));
    }

    [Fact]
    public void Same_project_ignores_case_and_a_trailing_separator()
    {
        string p = Path.Combine(dir, "Tower.rvt");
        Assert.True(DocKey.Same(p, p.ToUpperInvariant()));
        Assert.True(DocKey.Same(dir + Path.DirectorySeparatorChar, dir));
        // The path through x and back up is expected to resolve to the same file, so the
        // comparison normalises before it compares.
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
        // Numbering starts at 2 and goes inside parentheses before the extension, and the free
        // path is returned without any file being created.
        Assert.Equal(Path.Combine(dir, "plan (2).rvt"), PathHelper.GetAvailableFilePath(plan));
        File.WriteAllText(Path.Combine(dir, "plan (2).rvt"), "");
        Assert.Equal(Path.Combine(dir, "plan (3).rvt"), PathHelper.GetAvailableFilePath(plan));
    }

    [Fact]
    public void Per_folder_the_newest_file_is_picked_and_backups_are_skipped()
    {
        string a = Path.Combine(dir, "a"), b = Path.Combine(dir, "b");
        Directory.CreateDirectory(a); Directory.CreateDirectory(b);
        // A fixed UTC instant keeps every last-write time in the test known exactly.
        DateTime t = new DateTime(2026, 7, 10, 10, 0, 0, DateTimeKind.Utc);
        string oldA = Touch(Path.Combine(a, "FILE_R25.dwg"), t);
        string newA = Touch(Path.Combine(a, "FILE_R25_ALT.dwg"), t.AddMinutes(5));
        // Written within the 2 s window, the date in the name decides.
        string tieOld = Touch(Path.Combine(b, "site_2026-07-01.dwg"), t.AddSeconds(1));
        string tieNew = Touch(Path.Combine(b, "site_2026-07-09.dwg"), t);
        // The backup is the newest file by a day and must still never be picked.
        string backup = Touch(Path.Combine(b, "model.1a2b.0003.rvt"), t.AddDays(1));

        // With rank 0, folder a gives its newer file and folder b gives tieNew because of the date
        // in its name, even though tieOld was written a second later.
        Assert.Equal(new[] { newA, tieNew }, PerFolder.Pick(new[] { oldA, newA, tieOld, tieNew, backup }, 0));
        // With rank 1, each folder yields the next file after the newest. The upper-case copy of
        // newA is not counted as another file, so oldA still comes second.
        Assert.Equal(new[] { oldA, tieOld }, PerFolder.Pick(new[] { oldA, newA, newA.ToUpperInvariant(), tieOld, tieNew }, 1));
        Assert.True(SafeScan.IsRevitBackup(backup));
        Assert.False(SafeScan.IsRevitBackup(Path.Combine(b, "model.rvt")));
    }

    [Fact]
    public void Names_sort_digits_then_latin_then_hangul_then_other_letters_then_symbols()
    {
        var names = new List<string> { "#tag", "Ωmega", "도면", "B1", "10F", "" };
        names.Sort(NaturalComparer.Default);
        // The empty string sorts before everything, and "10F" comes before "B1" because digits
        // rank above Latin letters.
        Assert.Equal(new[] { "", "10F", "B1", "도면", "Ωmega", "#tag" }, names);
    }

    [Fact]
    public void A_folder_scan_for_models_drops_both_forms_of_Revit_backup()
    {
        string sub = Path.Combine(dir, "sub");
        Directory.CreateDirectory(sub);
        foreach (var name in new[] { "Tower_Central.rvt", "Tower_Central.0007.rvt", "Tower_Central.1a2b.0003.rvt", "notes.txt" })
            File.WriteAllText(Path.Combine(sub, name), "");

        // The scan goes into sub, drops both the four-digit and the hex-plus-number backup forms,
        // and filters by the pattern, so only the central model is left.
        Assert.Equal(new[] { Path.Combine(sub, "Tower_Central.rvt") }, SafeScan.Files(dir, "*.rvt"));
    }

    /// <summary>
    /// Writes an empty file and sets its last-write time in UTC. It returns the path so the file
    /// can be made and named in one expression.
    /// </summary>
    private static string Touch(string path, DateTime utc)
    {
        File.WriteAllText(path, "");
        File.SetLastWriteTimeUtc(path, utc);
        return path;
    }
}
