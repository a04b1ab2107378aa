using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using CheckBoxSelection;
using QUANOVIO.CompareModel;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Shared;

namespace App.Geometry;

static internal partial class CompareEngine
{
    #region Match logic

    /// <summary>The host pair, followed - when recursion is on - by the pairs matched among the Revit links referenced by each host.</summary>
    public static List<FilePair> CompareFolderTrees(string aa, string ab, bool ac, bool ad, bool ae, bool af)
    {
        // The host pair is always first.
        List<FilePair> ag = [ new FilePair { IsHost = true, PathA = aa, PathB = ab, Match = PairMatch.Host } ];

        if (!ac)
        {
            return ag;
        }

        // Each host's links are collected separately and paired by name only. The host's folder
        // plays no part.
        ag.AddRange(MatchFileLists(CollectReferencedPaths(aa), CollectReferencedPaths(ab), ad, ae, af));

        return ag;
    }

    /// <summary>Pair up the A files with the B files by best name match (exact first, then partial, then fuzzy; higher score and
    /// longer common part first), each side used at most once. <paramref name="ac"/>, <paramref name="ad"/> and <paramref name="ae"/>
    /// allow exact, partial and fuzzy matches. Files left without a partner are listed unchecked on their own side.</summary>
    public static List<FilePair> MatchFileLists(List<string> aa, List<string> ab, bool ac, bool ad, bool ae)
    {
        List<FilePair> af = [];
        List<Tuple<int, int, PairMatch, double, int>> ag = [];

        // Every A file is tested against every B file.
        for (int aj = 0; aj < aa.Count; aj++)
        {
            for (int ak = 0; ak < ab.Count; ak++)
            {
                if (TryMatchNames(Path.GetFileNameWithoutExtension(aa[aj]), Path.GetFileNameWithoutExtension(ab[ak]), ac, ad, ae, out PairMatch al, out double am, out int an))
                {
                    ag.Add(Tuple.Create(aj, ak, al, am, an));
                }
            }
        }

        HashSet<int> ah = [];
        HashSet<int> ai = [];

        // OrderBy is stable, so the order is exact, then partial, then fuzzy, then higher score,
        // then longer common part, and after that the A-then-B list order. The first candidate in
        // this order takes both files.
        foreach (Tuple<int, int, PairMatch, double, int> ap in ag.OrderBy(aa => MatchRank(aa.Item3)).ThenByDescending(aa => aa.Item4).ThenByDescending(aa => aa.Item5))
        {
            // A candidate is skipped once either of its files is taken, so each file ends up in at
            // most one pair.
            if (!ah.Contains(ap.Item1) && !ai.Contains(ap.Item2))
            {
                ah.Add(ap.Item1);
                ai.Add(ap.Item2);

                af.Add(new()
                {
                    PathA = aa[ap.Item1],
                    PathB = ab[ap.Item2],
                    Match = ap.Item3,
                    Score = ap.Item4,
                });
            }
        }

        // Unpaired files are listed alone on their side, unchecked.
        for (int aq = 0; aq < aa.Count; aq++)
        {
            if (!ah.Contains(aq))
            {
                af.Add(new() { PathA = aa[aq], IsChecked = false });
            }
        }

        for (int ar = 0; ar < ab.Count; ar++)
        {
            if (!ai.Contains(ar))
            {
                af.Add(new() { PathB = ab[ar], IsChecked = false });
            }
        }

        // Pairs that report they cannot be compared are unchecked too, whatever their match.
        foreach (FilePair at in af)
        {
            if (!at.CanCompare)
            {
                at.IsChecked = false;
            }
        }

        return af;
    }

    /// <summary>Pair the files of two folder trees. A file pairs with the B file at the same relative subfolder and with the same
    /// name (but at another location); whatever is left falls back to <see cref="MatchFileLists"/>'s name matching, within the
    /// leftovers only. Each side is used at most once.</summary>
    public static List<FilePair> MatchSubfolders(string aa, List<string> ab, string ac, List<string> ad, bool ae, bool af, bool ag)
    {
        List<FilePair> ai = [];

        Dictionary<string, string> aj = new(StringComparer.OrdinalIgnoreCase);

        foreach (string am in ad)
        {
            string an = RelativeFolder(ac, am);

            // The key is the relative folder alone, so only the first B file listed in each folder
            // is a folder candidate. Later B files in that folder go on to name matching.
            if (!aj.ContainsKey(an))
            {
                aj[an] = am;
            }
        }

        List<string> ak = [];
        HashSet<string> al = new(StringComparer.OrdinalIgnoreCase);

        foreach (string ao in ab)
        {
            string ap = RelativeFolder(aa, ao);

            if (aj.TryGetValue(ap, out string? aq) && !al.Contains(aq) && !string.Equals(NormalizePath(ao), NormalizePath(aq), StringComparison.OrdinalIgnoreCase)) // same relative folder, different location (a file does not pair with itself)
            {
                al.Add(aq);

                ai.Add(new()
                {
                    PathA = ao,
                    PathB = aq,
                    Match = PairMatch.Folder,
                    Score = 1.0,
                });
            }
            else
            {
                ak.Add(ao);
            }
        }

        // Only the B files not taken by a folder pair are offered to name matching.
        ai.AddRange(MatchFileLists(ak, ad.Where(aa => !al.Contains(aa)).ToList(), ae, af, ag));

        return ai;
    }

    /// <summary>A file's folder relative to the root folder (same relative folder on both sides makes them comparable).</summary>
    private static string RelativeFolder(string aa, string ab)
    {
        // Trailing separators are cut so slicing at the root's length leaves the remainder. The
        // remainder's leading separator is then trimmed.
        string ac = NormalizePath(aa).TrimEnd('\\', '/');
        string ad = PerFolder.Dir(ab);

        // A folder outside the root is returned whole, so it can only match an identical full
        // folder on the other side.
        return !ad.StartsWith(ac, StringComparison.OrdinalIgnoreCase)
            ? ad
            : ad[ac.Length..].Trim('\\', '/');
    }

    /// <summary>The matching files of a folder, backups left out, as distinct full paths in name order; none for a missing folder.</summary>
    public static List<string> ListFolderFiles(string aa)
    {
        if (string.IsNullOrWhiteSpace(aa) || !Directory.Exists(aa))
        {
            return [];
        }

        // Paths are normalised before Distinct, so one file reached by different spellings is
        // listed once. Name order makes pairing ties repeatable.
        return SafeScan.Files(aa, Resources.Strings.aoQ())
            .Where(ab => !SafeScan.IsRevitBackup(ab))
            .Select(NormalizePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ab => ab, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Sort rank of a match: exact before partial before anything else.</summary>
    private static int MatchRank(PairMatch aa)
    {
        switch (aa)
        {
            case PairMatch.Exact:
                return 0;
            case PairMatch.Partial:
                return 1;
        }

        return 2;
    }

    /// <summary>Whether two file names match (case-insensitive): exactly (<paramref name="ac"/>), one starting or ending with the
    /// other (<paramref name="ad"/>), or sharing a common part of at least 3 characters and 70% of the shorter name (<paramref name="ae"/>).
    /// <paramref name="ag"/> is the match score, <paramref name="ah"/> the length of the longest common part.</summary>
    public static bool TryMatchNames(string aa, string ab, bool ac, bool ad, bool ae, out PairMatch af, out double ag, out int ah)
    {
        string ai = (aa ?? Resources.Strings.p()).ToLowerInvariant();
        string aj = (ab ?? Resources.Strings.p()).ToLowerInvariant();

        af = PairMatch.None;
        ag = 0.0;
        // Computed before the early returns so this out value is set on every path.
        ah = LongestCommonSubstring(ai, aj);

        // An empty name never matches anything.
        if (ai.Length == 0 || aj.Length == 0)
        {
            return false;
        }

        if (ai == aj)
        {
            if (!ac)
            {
                return false;
            }

            af = PairMatch.Exact;
            ag = 1.0;
            return true;
        }

        string ak = ai.Length < aj.Length ? ai : aj;
        string al = ai.Length < aj.Length ? aj : ai;

        // Partial needs the shorter name as a prefix or suffix of the longer one, with score
        // shorter / longer. For example, "tower" vs "tower_b" gives 5 / 7 ≈ 0.71. With partial
        // matching off, a prefix match falls through to fuzzy.
        if ((al.StartsWith(ak, StringComparison.Ordinal) || al.EndsWith(ak, StringComparison.Ordinal)) && ad)
        {
            af = PairMatch.Partial;
            ag = (double)ak.Length / al.Length;
            return true;
        }

        if (!ae)
        {
            return false;
        }

        // Fuzzy score = common part / shorter length. For example, "hospital_v2" vs "hospital_v3"
        // share "hospital_v", so 10 / 11 ≈ 0.91. The score stays set even when false is returned.
        ag = (double)ah / Math.Min(ai.Length, aj.Length);

        // Both limits must hold: at least 3 shared characters and at least 70% of the shorter
        // name.
        if (ah < 3 || ag < 0.7)
        {
            return false;
        }

        af = PairMatch.Fuzzy;
        return true;
    }

    /// <summary>Length of the longest common substring of two strings.</summary>
    private static int LongestCommonSubstring(string aa, string ab)
    {
        if (string.IsNullOrEmpty(aa) || string.IsNullOrEmpty(ab))
        {
            return 0;
        }

        // Two rolling rows keep memory at O(length of ab) while time is O(length of aa × length of
        // ab). Index 0 is never written, so it stays 0.
        int[] ac = new int[ab.Length + 1];
        int[] ad = new int[ab.Length + 1];
        int ae = 0;

        for (int af = 1; af <= aa.Length; af++)
        {
            for (int ag = 1; ag <= ab.Length; ag++)
            {
                // ad[ag] is the length of the common run ending at aa[af-1] and ab[ag-1]. It
                // extends the diagonal value from the previous row, or resets to 0 on a mismatch.
                ad[ag] = aa[af - 1] == ab[ag - 1] ? ac[ag - 1] + 1 : 0;

                if (ad[ag] > ae)
                {
                    ae = ad[ag];
                }
            }

            (ac, ad) = (ad, ac);
        }

        return ae;
    }

    /// <summary>The Revit links referenced by a model, as distinct full paths, followed into their own links; the model itself
    /// is never listed. An unreadable model yields none.</summary>
    public static List<string> CollectReferencedPaths(string aa)
    {
        List<string> ab = [];
        // The host is seeded as already seen, so a link pointing back to it is never listed.
        HashSet<string> ac = new(StringComparer.OrdinalIgnoreCase) { NormalizePath(aa) };
        CollectLinks(aa, 0, ab, ac);
        return ab;
    }

    /// <summary>Add the Revit links saved in <paramref name="aa"/> (full paths, each once) to <paramref name="ac"/>, recursing into
    /// each - <paramref name="ab"/> = depth of this file. Read from the file's transmission data without opening it. Unreadable
    /// models just stop the recursion.</summary>
    private static void CollectLinks(string aa, int ab, List<string> ac, HashSet<string> ad)
    {
        if (string.IsNullOrEmpty(aa) || !File.Exists(aa)) { return; }

        TransmissionData? ae = null;

        // A model whose transmission data cannot be read yields no links and ends this branch.
        try { ae = TransmissionData.ReadTransmissionData(ModelPathUtils.ConvertUserVisiblePathToModelPath(aa)); }
        catch { }

        if (ae is null) { return; }

        foreach (ElementId ag in ae.GetAllExternalFileReferenceIds())
        {
            // Each reference has its own try, so one bad reference does not stop the rest.
            try
            {
                ExternalFileReference? ah = ae.GetLastSavedReferenceData(ag);

                if (ah is null || ah.ExternalFileReferenceType != ExternalFileReferenceType.RevitLink) { continue; }

                string ai = NormalizePath(ModelPathUtils.ConvertModelPathToUserVisiblePath(ah.GetAbsolutePath()));

                // A path already seen is skipped. This keeps each link once and stops cycles
                // between models that link each other.
                if (string.IsNullOrEmpty(ai) || !ad.Add(ai)) { continue; }

                ac.Add(ai);

                // The host is depth 0. With LinksDepth 2, calls at depths 0, 1 and 2 add links, so
                // links down to three levels below the host are listed.
                if (ab < LinksDepth) { CollectLinks(ai, ab + 1, ac, ad); }
            }
            catch { }
        }
    }

    /// <summary>Absolute path, for comparisons (falls back to the input on anything odd).</summary>
    private static string NormalizePath(string aa)
    {
        try { return Path.GetFullPath(aa); } catch { return aa; }
    }

    /// <summary>True when both paths name the same file or the two files have identical content.</summary>
    public static bool SameFileContent(string aa, string ab)
    {
        try
        {
            // The same path is reported equal without reading either file.
            if (string.Equals(NormalizePath(aa), NormalizePath(ab), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            FileInfo ah = new(aa);
            FileInfo ac = new(ab);

            // Different lengths settle the answer before any hashing.
            if (ah.Length != ac.Length)
            {
                return false;
            }

            using MD5 ae = MD5.Create();
            using FileStream af = File.Open(aa, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using FileStream ag = File.Open(ab, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Both files are hashed in full with MD5. They are opened with FileShare.ReadWrite so
            // files held open elsewhere can still be read.
            return ae.ComputeHash(af).AsSpan().SequenceEqual(ae.ComputeHash(ag));
        }
        catch
        {
            // Any I/O failure counts as different content.
            return false;
        }
    }

    #endregion

    #region Parse

    /// <summary>Catalog every model element of a temporary copy of the file (element types and view-specific elements are skipped),
    /// cache the catalog and close the copy. A cached catalog is reused unless <paramref name="af"/> forces a rebuild or it lacks
    /// the parameters that <paramref name="ac"/> asks for. <paramref name="ad"/> reports per-phase progress and may cancel (then null);
    /// <paramref name="ae"/> is the activity text shown before each phase.</summary>
    public static ElementCollector BuildModelSnapshot(Application aa, string ab, bool ac, ProgressWindow? ad, string ae, bool af = false)
    {
        // The cache location depends on the file and the running Revit version.
        string ag = ElementCollector.CachePath(ab, aa.VersionNumber);

        if (!af && File.Exists(ag))
        {
            ElementCollector? ah = ElementCollector.Load(ag);

            // A cache built without parameters is rebuilt when parameters are asked for. A cache
            // built with them serves both cases.
            if (ah is not null && (ah.NextGen || !ac))
            {
                ah.Source = ab;
                ah.SourceName = Path.GetFileName(ab);

                return ah;
            }
        }

        string ai = Path.GetTempPath();
        string aj = Resources.Strings.Clu();
        Guid ak = Guid.NewGuid();

        // A fresh GUID folder per call keeps concurrent or repeated runs apart. Cleanup then
        // deletes only this copy.
        string al = Path.Combine(ai, aj, ak.ToString(Resources.Strings.Rp()));
        Document? am = null;

        try
        {
            ad?.ReportProgress(ae + Lang.T(Resources.Strings.ClV(), Resources.Strings.Clv()), -1, -1, null);

            _ = Directory.CreateDirectory(al);

            string an = Path.Combine(al, Path.GetFileName(ab));

            // Revit opens a copy, never the source file. An existing file of that name is
            // overwritten.
            File.Copy(ab, an, true);

            // A read-only attribute copied from the source is cleared, so the copy's transmission
            // data can be rewritten.
            try { File.SetAttributes(an, FileAttributes.Normal); } catch { }

            // This must run before the open so the copy's links are not loaded.
            MarkReferencesTransmitted(an);

            ad?.ReportProgress(ae + Lang.T(Resources.Strings.aMB(), Resources.Strings.aMb()), -1, -1, null);

            // Pause and cancel are checked before the expensive open. A cancelled run still passes
            // through the finally cleanup.
            if (ad is not null && !ad.WaitWhilePaused())
            {
                return null;
            }

            am = OpenDocumentQuietly(aa, an);

            ElementCollector ao = new()
            {
                Source = ab,
                SourceName = Path.GetFileName(ab),
                NextGen = ac,
            };

            // Binding names are gathered only when parameters are catalogued.
            HashSet<string>? ap = ac ? ParameterBindingNames(am) : null; // the host's parameter bindings

            List<Element> aq;
            using (FilteredElementCollector ar = new FilteredElementCollector(am).WhereElementIsNotElementType().WhereElementIsViewIndependent())
            {
                aq = [.. ar.ToElements().Where(IsComparableElement)];
            }

            for (int ax = 0; ax < aq.Count; ax++)
            {
                // Every 256 elements (ax = 0, 256, 512, …), pause and cancel are honoured and
                // progress is reported.
                if ((ax & 0xff) == 0)
                {
                    if (ad is not null && !ad.WaitWhilePaused())
                    {
                        return null;
                    }

                    ad?.ReportProgress(ae + Lang.T(Resources.Strings.CRy(), Resources.Strings.CRZ()), ax, aq.Count, null);
                }

                try
                {
                    ElementEntry ay = CatalogElement(am, aq[ax], ac, ap);
                    // Entries are keyed by element id, so a repeated id keeps the last entry.
                    ao.Values[ay.Id] = ay;
                }
                catch { } // one odd element must not sink the whole catalog
            }

            // The cache is written only after the full loop, so a cancelled run leaves no partial
            // cache.
            try { ao.Save(ag); } catch { } // cache is best-effort

            return ao;
        }
        finally
        {
            // The document is closed without saving before its folder is deleted. This runs on
            // success, cancel and exception alike.
            if (am is not null)
            {
                try { am.Close(false); } catch { }
            }

            try
            {
                if (Directory.Exists(al))
                {
                    Directory.Delete(al, true);
                }
            }
            catch { }
        }
    }

    /// <summary>Mark a just-made isolation copy as transmitted, with each of its Revit links set to its last saved path and not
    /// loaded on open. A copy without Revit links is not rewritten at all.</summary>
    internal static void MarkReferencesTransmitted(string aa)
    {
        try
        {
            ModelPath ab = ModelPathUtils.ConvertUserVisiblePathToModelPath(aa);
            TransmissionData? ac = TransmissionData.ReadTransmissionData(ab);

            if (ac is null)
            {
                return;
            }

            bool ad = false;

            foreach (ElementId ag in ac.GetAllExternalFileReferenceIds())
            {
                ExternalFileReference? ah = ac.GetLastSavedReferenceData(ag);

                if (ah is not null && ah.ExternalFileReferenceType == ExternalFileReferenceType.RevitLink)
                {
                    // The path and path type are kept as last saved. Only the load-on-open flag is
                    // turned off.
                    ac.SetDesiredReferenceData(ag, ah.GetPath(), ah.PathType, false); // same path and path type, not loaded
                    ad = true;
                }
            }

            // Without any Revit link, the transmission data is never written.
            if (!ad)
            {
                return;
            }

            ac.IsTransmitted = true;

            TransmissionData.WriteTransmissionData(ab, ac);
        }
        catch
        {
            // best-effort - the isolation copy keeps the project's links exactly as they are
        }
    }

    /// <summary>Open <paramref name="ab"/> without auditing; a workshared model is first tried detached from central with all
    /// worksets open. Throws if no attempt yields a document.</summary>
    internal static Document OpenDocumentQuietly(Application aa, string ab)
    {
        ModelPath ac = ModelPathUtils.ConvertUserVisiblePathToModelPath(ab);

        bool ad = false;
        // If the file info cannot be read, the model is treated as not workshared and opened
        // plainly.
        try { ad = BasicFileInfo.Extract(ab).IsWorkshared; }
        catch { }

        string? ae = null;

        if (ad)
        {
            try
            {
                OpenOptions af = new()
                {
                    DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets,
                    Audit = false,
                };

                af.SetOpenWorksetsConfiguration(new(WorksetConfigurationOption.OpenAllWorksets));

                Document? ag = OpenQuiet.Open(aa, ac, af);

                if (ag is not null)
                {
                    return ag;
                }
            }
            catch (Exception ah)
            {
                // The detached attempt's error is kept and takes precedence over a later
                // plain-open error.
                ae = ah.Message;
            }
        }

        try
        {
            // A plain open is also the fallback when the detached open failed or returned nothing.
            Document? aj = OpenQuiet.Open(aa, ac, new OpenOptions { Audit = false });

            if (aj is not null)
            {
                return aj;
            }
        }
        catch (Exception ai)
        {
            throw new Exception(ae ?? ai.Message);
        }

        throw new Exception(ae ?? Lang.T(Resources.Strings.aOe(), Resources.Strings.aOF()));
    }

    /// <summary>Model-category elements only; links, imports, elements without a category and the skipped categories are left out.</summary>
    private static bool IsComparableElement(Element aa)
    {
        try
        {
            // Elements outside the model categories, links, imports and elements in the skipped
            // category ids are excluded. Any exception while reading the category also excludes
            // the element.
            return aa is not RevitLinkInstance and not ImportInstance ? aa.Category is null ? false : aa.Category.CategoryType != CategoryType.Model ? false : !SkippedCategories.Contains(ElementIdHelper.GetValue(aa.Category.Id)) : false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The names of the document's parameter bindings.</summary>
    private static HashSet<string> ParameterBindingNames(Document aa)
    {
        // Names are compared case-sensitively.
        HashSet<string> ab = new(StringComparer.Ordinal);

        try
        {
            DefinitionBindingMapIterator ac = aa.ParameterBindings.ForwardIterator();

            while (ac.MoveNext())
            {
                if (ac.Key is { } ad && !string.IsNullOrEmpty(ad.Name))
                {
                    _ = ab.Add(ad.Name);
                }
            }
        }
        catch { }

        return ab;
    }

    /// <summary>A built-in parameter's double value, or NaN when the element has none, it has no value or it is not a double.</summary>
    private static double DoubleParam(Element aa, BuiltInParameter ab)
    {
        try
        {
            if (aa.get_Parameter(ab) is { HasValue: true } ac && ac.StorageType == StorageType.Double)
            {
                return ac.AsDouble();
            }
        }
        catch { }

        return double.NaN;
    }
    #endregion

    #region Diff
    /// <summary>The differences between two catalogs of a file pair: deleted and added elements, and for elements in both a changed
    /// category, or else a changed type, size, location and parameter values as the options ask. One row per changed element.</summary>
    public static List<DiffRow> CompareSnapshots(FilePair aa, ElementCollector ab, ElementCollector ac, CompareOptions ad)
    {
        // Host rows carry the B file's name. Link rows carry the B name, or the A name when there
        // is no B name.
        string ag = aa.IsHost ? aa.NameB : aa.NameB ?? aa.NameA;
        List<DiffRow> ai = [];

        // Deleted
        foreach (ElementEntry an in ab.Values.Values)
        {
            if (!ac.Values.ContainsKey(an.Id))
            {
                ai.Add(Row(an, DiffLabels.Deleted, an.TypeName, Resources.Strings.p(), Resources.Strings.p()));
            }
        }

        // Added
        foreach (ElementEntry ao in ac.Values.Values)
        {
            if (!ab.Values.ContainsKey(ao.Id))
            {
                ai.Add(Row(ao, DiffLabels.Added, Resources.Strings.p(), ao.TypeName, Resources.Strings.p()));
            }
        }

        // Only ids present in both catalogs reach the change checks.
        foreach (ElementEntry aq in ac.Values.Values)
        {
            if (!ab.Values.TryGetValue(aq.Id, out ElementEntry? ap))
            {
                continue;
            }

            // A category change is the only row for that element, and type, size, location and
            // parameter checks are skipped.
            if (ap.CategoryId != aq.CategoryId)
            {
                ai.Add(Row(aq, DiffLabels.Category, ap.TypeName, aq.TypeName, ap.Category + Resources.Strings.bj() + aq.Category)); // Category (the other checks are skipped then)
            }
            else
            {
                // The type counts as unchanged only when both its id and its name match.
                bool use = ap.TypeId == aq.TypeId && ap.TypeName == aq.TypeName;

                if (!use)
                {
                    ai.Add(Row(aq, DiffLabels.Type, ap.TypeName, aq.TypeName, Resources.Strings.p()));
                }

                // Sizes are compared only when the type is unchanged, so a retyped element gets no
                // size row.
                if (ad.Size && use)
                {
                    List<string> avq = [];
                    AddSizeChange(avq, Lang.T(Resources.Strings.CRz(), Resources.Strings.CrA()), ap.Volume, aq.Volume, ProjUnits.Volume, ad.SizeTolPct);
                    AddSizeChange(avq, Lang.T(Resources.Strings.BUb(), Resources.Strings.BUC()), ap.Surface, aq.Surface, ProjUnits.Area, ad.SizeTolPct);
                    AddSizeChange(avq, Lang.T(Resources.Strings.Cra(), Resources.Strings.CrB()), ap.Length, aq.Length, x => ProjUnits.Len(x, true), ad.SizeTolPct);

                    if (avq.Count > 0)
                    {
                        ai.Add(Row(aq, DiffLabels.Size, ap.TypeName, aq.TypeName, string.Join(Resources.Strings.om(), avq)));
                    }
                }

                if (ad.Location)
                {
                    string? d = DescribeMove(ap, aq, ad.MoveTolMm);

                    if (d is not null)
                    {
                        ai.Add(Row(aq, DiffLabels.Location, ap.TypeName, aq.TypeName, d));
                    }
                }

                if (ad.Params)
                {
                    // Parameters are compared only when both catalogs hold them.
                    if (ap.Parameters != null && aq.Parameters != null)
                    {
                        List<string> avr = [];

                        // Only parameters present on both sides are compared. One present on a
                        // single side is never reported.
                        foreach (KeyValuePair<string, string?> kv in aq.Parameters)
                        {
                            if (ap.Parameters.TryGetValue(kv.Key, out string? a))
                            {
                                // A null value is replaced by the same default on both sides
                                // before the ordinal comparison.
                                if (!string.Equals(a ?? Resources.Strings.p(), kv.Value ?? Resources.Strings.p(), StringComparison.Ordinal))
                                {
                                    avr.Add(kv.Key + Resources.Strings.oZ() + ClipValue(a) + Resources.Strings.bj() + ClipValue(kv.Value));
                                }
                            }
                        }

                        if (avr.Count > 0)
                        {
                            ai.Add(Row(aq, DiffLabels.Params, ap.TypeName, aq.TypeName, string.Join(Resources.Strings.aUM(), avr)));
                        }
                    }
                }
            }
        }

        // Rows for the same element are combined into one.
        return MergeRows(ai);

        DiffRow Row(ElementEntry element, string kind, string typeA, string typeB, string? detail)
        {
            return new()
            {
                File = ag,
                Id = element.Id,
                Kind = kind,
                Category = element.Category,
                TypeA = typeA,
                TypeB = typeB,
                Detail = detail ?? Resources.Strings.p(),
                PathA = aa.PathA,
                PathB = aa.PathB,
                IsHost = aa.IsHost,
            };
        }
    }

    /// <summary>Merge same-id rows into one diff row: the distinct Kind values and the non-empty details combine into a single row
    /// instead of one per kind.</summary>
    private static List<DiffRow> MergeRows(List<DiffRow> aa)
    {
        List<DiffRow> ab = [];

        // Grouping is by element id only. The first row keeps its file, category and types.
        foreach (IGrouping<long, DiffRow> ad in aa.GroupBy(aa => aa.Id))
        {
            DiffRow ae = ad.First();

            if (ad.Count() == 1)
            {
                ab.Add(ae);
            }
            else
            {
                // Kinds are deduplicated in first-seen order, and empty details are dropped. The
                // first row is changed in place.
                ae.Kind = string.Join(Resources.Strings.om(), ad.Select(aa => aa.Kind).Distinct().ToArray());
                ae.Detail = string.Join(Resources.Strings.eP(), ad.Select(aa => aa.Detail).Where(aa => !string.IsNullOrEmpty(aa)).ToArray());

                ab.Add(ae);
            }
        }

        return ab;
    }

    /// <summary>A parameter value for display: a placeholder when empty, clipped to <see cref="MaxParamValueLen"/> characters.</summary>
    private static string ClipValue(string? aa)
    {
        aa = string.IsNullOrEmpty(aa) ? Lang.T(Resources.Strings.CrD(), Resources.Strings.Nl()) : aa;

        // A longer value is cut to 60 characters with a suffix added. For example, a 75-character
        // value shows its first 60.
        return aa.Length <= MaxParamValueLen ? aa : aa[..MaxParamValueLen] + Resources.Strings.le();
    }


    /// <summary>The move of an element between two catalogs, or null when it moved no more than <paramref name="ae"/> millimetres.
    /// Curve-based elements compare their end points - a flipped curve pairs each end with the other's nearer end, and an element
    /// with an end that stayed in place does not count as moved; other elements compare their location points.</summary>
    private static string? DescribeMove(ElementEntry ac, ElementEntry ad, double ae)
    {
        // There are 304.8 mm in a foot, so a 10 mm tolerance is about 0.0328 ft.
        double af = ae / 304.8; // millimetres to feet

        double ag, ai, aj, ah;
        int ak, al;

        if (ac.Pts != null && ad.Pts != null && ac.Pts.Length == ad.Pts.Length)
        {
            // Three values hold one point. Otherwise the values at offsets 0 and 3 are taken as
            // the two end points.
            if (ac.Pts.Length == 3) // a single point
            {
                ag = ad.Pts[0] - ac.Pts[0]; ai = ad.Pts[1] - ac.Pts[1]; aj = ad.Pts[2] - ac.Pts[2];
            }
            else
            {
                // flipped, the same end of A now sits closer to B's other end
                bool mirrored = Distance3D(ac.Pts, 0, ad.Pts, 3) + Distance3D(ac.Pts, 3, ad.Pts, 0) < Distance3D(ac.Pts, 0, ad.Pts, 0) + Distance3D(ac.Pts, 3, ad.Pts, 3);
                ak = mirrored ? 3 : 0;
                al = mirrored ? 0 : 3;

                double dA = Distance3D(ac.Pts, 0, ad.Pts, ak);
                double dB = Distance3D(ac.Pts, 3, ad.Pts, al);
                // An element with either end within tolerance of its old spot is not reported as
                // moved, for example one stretched at a single end.
                if (Math.Min(dA, dB) <= af) { return null; }

                // The move is the mean of the two end shifts. For example, ends (0,0,0),(10,0,0)
                // moving to (2,0,0),(12,0,0) give (2,0,0).
                ag = (ad.Pts[ak] + ad.Pts[al] - ac.Pts[0] - ac.Pts[3]) / 2; ai = (ad.Pts[ak + 1] + ad.Pts[al + 1] - ac.Pts[1] - ac.Pts[4]) / 2; aj = (ad.Pts[ak + 2] + ad.Pts[al + 2] - ac.Pts[2] - ac.Pts[5]) / 2;
            }
        }
        else if (ac.Pt != null && ad.Pt != null)
        {
            // The two triples in Pt are averaged, and the move is the shift of that midpoint.
            ag = (ad.Pt[0] + ad.Pt[3] - (ac.Pt[0] + ac.Pt[3])) / 2f; ai = (ad.Pt[1] + ad.Pt[4] - (ac.Pt[1] + ac.Pt[4])) / 2f; aj = (ad.Pt[2] + ad.Pt[5] - (ac.Pt[2] + ac.Pt[5])) / 2f;
        }
        else
        {
            // Without comparable positions on both sides, no move is reported.
            return null;
        }

        ah = Math.Sqrt((ag * ag) + (ai * ai) + (aj * aj));

        if (ah <= af)
        {
            return null;
        }

        // Two variants of the same text are built, and Lang.T picks one.
        string am = Resources.Strings.Crb() + ProjUnits.Len(ah, true) + Resources.Strings.Pe() + ProjUnits.Len(ag, true) + Resources.Strings.CrC() + ProjUnits.Len(ai, true) + Resources.Strings.Crc() + ProjUnits.Len(aj, true) + Resources.Strings.bA();
        string an = Resources.Strings.CJo() + ProjUnits.Len(ah, true) + Resources.Strings.Pe() + ProjUnits.Len(ag, true) + Resources.Strings.CrC() + ProjUnits.Len(ai, true) + Resources.Strings.Crc() + ProjUnits.Len(aj, true) + Resources.Strings.bA();

        return Lang.T(am, an);
    }

    /// <summary>Distance between two points stored as coordinate triples at the given offsets.</summary>
    internal static double Distance3D(double[] aa, int ab, double[] ac, int ad)
    {
        // Three consecutive values are read at each offset, so each offset must leave room for two
        // more.
        return Math.Sqrt(((aa[ab] - ac[ad]) * (aa[ab] - ac[ad])) + ((aa[ab + 1] - ac[ad + 1]) * (aa[ab + 1] - ac[ad + 1])) + ((aa[ab + 2] - ac[ad + 2]) * (aa[ab + 2] - ac[ad + 2])));
    }

    #endregion
}
