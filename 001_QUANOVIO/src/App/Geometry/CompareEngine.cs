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
    public static List<FilePair> CompareFolderTrees(string hostA, string hostB, bool includeLinks, bool allowExact, bool allowPartial, bool allowFuzzy)
    {
        // The host pair is always first.
        List<FilePair> pairs = [ new FilePair { IsHost = true, PathA = hostA, PathB = hostB, Match = PairMatch.Host } ];

        if (!includeLinks)
        {
            return pairs;
        }

        // Each host's links are collected separately and paired by name only. The host's folder
        // plays no part.
        pairs.AddRange(MatchFileLists(CollectReferencedPaths(hostA), CollectReferencedPaths(hostB), allowExact, allowPartial, allowFuzzy));

        return pairs;
    }

    /// <summary>Pair up the A files with the B files by best name match (exact first, then partial, then fuzzy; higher score and
    /// longer common part first), each side used at most once. <paramref name="allowExact"/>, <paramref name="allowPartial"/> and <paramref name="allowFuzzy"/>
    /// allow exact, partial and fuzzy matches. Files left without a partner are listed unchecked on their own side.</summary>
    public static List<FilePair> MatchFileLists(List<string> filesA, List<string> filesB, bool allowExact, bool allowPartial, bool allowFuzzy)
    {
        List<FilePair> pairs = [];
        List<Tuple<int, int, PairMatch, double, int>> candidates = [];

        // Every A file is tested against every B file.
        for (int i = 0; i < filesA.Count; i++)
        {
            for (int j = 0; j < filesB.Count; j++)
            {
                if (TryMatchNames(Path.GetFileNameWithoutExtension(filesA[i]), Path.GetFileNameWithoutExtension(filesB[j]), allowExact, allowPartial, allowFuzzy, out PairMatch match, out double score, out int common))
                {
                    candidates.Add(Tuple.Create(i, j, match, score, common));
                }
            }
        }

        HashSet<int> takenA = [];
        HashSet<int> takenB = [];

        // OrderBy is stable, so the order is exact, then partial, then fuzzy, then higher score,
        // then longer common part, and after that the A-then-B list order. The first candidate in
        // this order takes both files.
        foreach (Tuple<int, int, PairMatch, double, int> candidate in candidates.OrderBy(c => MatchRank(c.Item3)).ThenByDescending(c => c.Item4).ThenByDescending(c => c.Item5))
        {
            // A candidate is skipped once either of its files is taken, so each file ends up in at
            // most one pair.
            if (!takenA.Contains(candidate.Item1) && !takenB.Contains(candidate.Item2))
            {
                takenA.Add(candidate.Item1);
                takenB.Add(candidate.Item2);

                pairs.Add(new()
                {
                    PathA = filesA[candidate.Item1],
                    PathB = filesB[candidate.Item2],
                    Match = candidate.Item3,
                    Score = candidate.Item4,
                });
            }
        }

        // Unpaired files are listed alone on their side, unchecked.
        for (int i = 0; i < filesA.Count; i++)
        {
            if (!takenA.Contains(i))
            {
                pairs.Add(new() { PathA = filesA[i], IsChecked = false });
            }
        }

        for (int j = 0; j < filesB.Count; j++)
        {
            if (!takenB.Contains(j))
            {
                pairs.Add(new() { PathB = filesB[j], IsChecked = false });
            }
        }

        // Pairs that report they cannot be compared are unchecked too, whatever their match.
        foreach (FilePair pair in pairs)
        {
            if (!pair.CanCompare)
            {
                pair.IsChecked = false;
            }
        }

        return pairs;
    }

    /// <summary>Pair the files of two folder trees. A file pairs with the B file at the same relative subfolder and with the same
    /// name (but at another location); whatever is left falls back to <see cref="MatchFileLists"/>'s name matching, within the
    /// leftovers only. Each side is used at most once.</summary>
    public static List<FilePair> MatchSubfolders(string rootA, List<string> filesA, string rootB, List<string> filesB, bool allowExact, bool allowPartial, bool allowFuzzy)
    {
        List<FilePair> pairs = [];

        Dictionary<string, string> firstByFolder = new(StringComparer.OrdinalIgnoreCase);

        foreach (string fileB in filesB)
        {
            string folder = RelativeFolder(rootB, fileB);

            // The key is the relative folder alone, so only the first B file listed in each folder
            // is a folder candidate. Later B files in that folder go on to name matching.
            if (!firstByFolder.ContainsKey(folder))
            {
                firstByFolder[folder] = fileB;
            }
        }

        List<string> leftA = [];
        HashSet<string> takenB = new(StringComparer.OrdinalIgnoreCase);

        foreach (string fileA in filesA)
        {
            string folder = RelativeFolder(rootA, fileA);

            if (firstByFolder.TryGetValue(folder, out string? fileB) && !takenB.Contains(fileB) && !string.Equals(NormalizePath(fileA), NormalizePath(fileB), StringComparison.OrdinalIgnoreCase)) // same relative folder, different location (a file does not pair with itself)
            {
                takenB.Add(fileB);

                pairs.Add(new()
                {
                    PathA = fileA,
                    PathB = fileB,
                    Match = PairMatch.Folder,
                    Score = 1.0,
                });
            }
            else
            {
                leftA.Add(fileA);
            }
        }

        // Only the B files not taken by a folder pair are offered to name matching.
        pairs.AddRange(MatchFileLists(leftA, filesB.Where(f => !takenB.Contains(f)).ToList(), allowExact, allowPartial, allowFuzzy));

        return pairs;
    }

    /// <summary>A file's folder relative to the root folder (same relative folder on both sides makes them comparable).</summary>
    private static string RelativeFolder(string root, string file)
    {
        // Trailing separators are cut so slicing at the root's length leaves the remainder. The
        // remainder's leading separator is then trimmed.
        string rootPath = NormalizePath(root).TrimEnd('\\', '/');
        string folder = PerFolder.Dir(file);

        // A folder outside the root is returned whole, so it can only match an identical full
        // folder on the other side.
        return !folder.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)
            ? folder
            : folder[rootPath.Length..].Trim('\\', '/');
    }

    /// <summary>The matching files of a folder, backups left out, as distinct full paths in name order; none for a missing folder.</summary>
    public static List<string> ListFolderFiles(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return [];
        }

        // Paths are normalised before Distinct, so one file reached by different spellings is
        // listed once. Name order makes pairing ties repeatable.
        return SafeScan.Files(folder, Resources.Strings.aoQ())
            .Where(p => !SafeScan.IsRevitBackup(p))
            .Select(NormalizePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Sort rank of a match: exact before partial before anything else.</summary>
    private static int MatchRank(PairMatch match)
    {
        switch (match)
        {
            case PairMatch.Exact:
                return 0;
            case PairMatch.Partial:
                return 1;
        }

        return 2;
    }

    /// <summary>Whether two file names match (case-insensitive): exactly (<paramref name="allowExact"/>), one starting or ending with the
    /// other (<paramref name="allowPartial"/>), or sharing a common part of at least 3 characters and 70% of the shorter name (<paramref name="allowFuzzy"/>).
    /// <paramref name="score"/> is the match score, <paramref name="common"/> the length of the longest common part.</summary>
    public static bool TryMatchNames(string nameA, string nameB, bool allowExact, bool allowPartial, bool allowFuzzy, out PairMatch match, out double score, out int common)
    {
        string a = (nameA ?? Resources.Strings.p()).ToLowerInvariant();
        string b = (nameB ?? Resources.Strings.p()).ToLowerInvariant();

        match = PairMatch.None;
        score = 0.0;
        // Computed before the early returns so this out value is set on every path.
        common = LongestCommonSubstring(a, b);

        // An empty name never matches anything.
        if (a.Length == 0 || b.Length == 0)
        {
            return false;
        }

        if (a == b)
        {
            if (!allowExact)
            {
                return false;
            }

            match = PairMatch.Exact;
            score = 1.0;
            return true;
        }

        string shorter = a.Length < b.Length ? a : b;
        string longer = a.Length < b.Length ? b : a;

        // Partial needs the shorter name as a prefix or suffix of the longer one, with score
        // shorter / longer. For example, "tower" vs "tower_b" gives 5 / 7 ≈ 0.71. With partial
        // matching off, a prefix match falls through to fuzzy.
        if ((longer.StartsWith(shorter, StringComparison.Ordinal) || longer.EndsWith(shorter, StringComparison.Ordinal)) && allowPartial)
        {
            match = PairMatch.Partial;
            score = (double)shorter.Length / longer.Length;
            return true;
        }

        if (!allowFuzzy)
        {
            return false;
        }

        // Fuzzy score = common part / shorter length. For example, "hospital_v2" vs "hospital_v3"
        // share "hospital_v", so 10 / 11 ≈ 0.91. The score stays set even when false is returned.
        score = (double)common / Math.Min(a.Length, b.Length);

        // Both limits must hold: at least 3 shared characters and at least 70% of the shorter
        // name.
        if (common < 3 || score < 0.7)
        {
            return false;
        }

        match = PairMatch.Fuzzy;
        return true;
    }

    /// <summary>Length of the longest common substring of two strings.</summary>
    private static int LongestCommonSubstring(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return 0;
        }

        // Two rolling rows keep memory at O(length of b) while time is O(length of a × length of
        // b). Index 0 is never written, so it stays 0.
        int[] previous = new int[b.Length + 1];
        int[] current = new int[b.Length + 1];
        int longest = 0;

        for (int i = 1; i <= a.Length; i++)
        {
            for (int j = 1; j <= b.Length; j++)
            {
                // current[j] is the length of the common run ending at a[i-1] and b[j-1]. It
                // extends the diagonal value from the previous row, or resets to 0 on a mismatch.
                current[j] = a[i - 1] == b[j - 1] ? previous[j - 1] + 1 : 0;

                if (current[j] > longest)
                {
                    longest = current[j];
                }
            }

            (previous, current) = (current, previous);
        }

        return longest;
    }

    /// <summary>The Revit links referenced by a model, as distinct full paths, followed into their own links; the model itself
    /// is never listed. An unreadable model yields none.</summary>
    public static List<string> CollectReferencedPaths(string model)
    {
        List<string> links = [];
        // The host is seeded as already seen, so a link pointing back to it is never listed.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase) { NormalizePath(model) };
        CollectLinks(model, 0, links, seen);
        return links;
    }

    /// <summary>Add the Revit links saved in <paramref name="model"/> (full paths, each once) to <paramref name="links"/>, recursing into
    /// each - <paramref name="depth"/> = depth of this file. Read from the file's transmission data without opening it. Unreadable
    /// models just stop the recursion.</summary>
    private static void CollectLinks(string model, int depth, List<string> links, HashSet<string> seen)
    {
        if (string.IsNullOrEmpty(model) || !File.Exists(model)) { return; }

        TransmissionData? data = null;

        // A model whose transmission data cannot be read yields no links and ends this branch.
        try { data = TransmissionData.ReadTransmissionData(ModelPathUtils.ConvertUserVisiblePathToModelPath(model)); }
        catch { }

        if (data is null) { return; }

        foreach (ElementId id in data.GetAllExternalFileReferenceIds())
        {
            // Each reference has its own try, so one bad reference does not stop the rest.
            try
            {
                ExternalFileReference? reference = data.GetLastSavedReferenceData(id);

                if (reference is null || reference.ExternalFileReferenceType != ExternalFileReferenceType.RevitLink) { continue; }

                string path = NormalizePath(ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetAbsolutePath()));

                // A path already seen is skipped. This keeps each link once and stops cycles
                // between models that link each other.
                if (string.IsNullOrEmpty(path) || !seen.Add(path)) { continue; }

                links.Add(path);

                // The host is depth 0. With LinksDepth 2, calls at depths 0, 1 and 2 add links, so
                // links down to three levels below the host are listed.
                if (depth < LinksDepth) { CollectLinks(path, depth + 1, links, seen); }
            }
            catch { }
        }
    }

    /// <summary>Absolute path, for comparisons (falls back to the input on anything odd).</summary>
    private static string NormalizePath(string path)
    {
        try { return Path.GetFullPath(path); } catch { return path; }
    }

    /// <summary>True when both paths name the same file or the two files have identical content.</summary>
    public static bool SameFileContent(string pathA, string pathB)
    {
        try
        {
            // The same path is reported equal without reading either file.
            if (string.Equals(NormalizePath(pathA), NormalizePath(pathB), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            FileInfo infoA = new(pathA);
            FileInfo infoB = new(pathB);

            // Different lengths settle the answer before any hashing.
            if (infoA.Length != infoB.Length)
            {
                return false;
            }

            using MD5 md5 = MD5.Create();
            using FileStream streamA = File.Open(pathA, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using FileStream streamB = File.Open(pathB, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Both files are hashed in full with MD5. They are opened with FileShare.ReadWrite so
            // files held open elsewhere can still be read.
            return md5.ComputeHash(streamA).AsSpan().SequenceEqual(md5.ComputeHash(streamB));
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
    /// cache the catalog and close the copy. A cached catalog is reused unless <paramref name="forceRebuild"/> forces a rebuild or it lacks
    /// the parameters that <paramref name="withParams"/> asks for. <paramref name="progress"/> reports per-phase progress and may cancel (then null);
    /// <paramref name="activity"/> is the activity text shown before each phase.</summary>
    public static ElementCollector BuildModelSnapshot(Application app, string path, bool withParams, ProgressWindow? progress, string activity, bool forceRebuild = false)
    {
        // The cache location depends on the file and the running Revit version.
        string cachePath = ElementCollector.CachePath(path, app.VersionNumber);

        if (!forceRebuild && File.Exists(cachePath))
        {
            ElementCollector? cached = ElementCollector.Load(cachePath);

            // A cache built without parameters is rebuilt when parameters are asked for. A cache
            // built with them serves both cases.
            if (cached is not null && (cached.NextGen || !withParams))
            {
                cached.Source = path;
                cached.SourceName = Path.GetFileName(path);

                return cached;
            }
        }

        // A fresh GUID folder per call keeps concurrent or repeated runs apart. Cleanup then
        // deletes only this copy.
        string workDir = Path.Combine(Path.GetTempPath(), Resources.Strings.Clu(), Guid.NewGuid().ToString(Resources.Strings.Rp()));
        Document? doc = null;

        try
        {
            progress?.ReportProgress(activity + Lang.T(Resources.Strings.ClV(), Resources.Strings.Clv()), -1, -1, null);

            _ = Directory.CreateDirectory(workDir);

            string copy = Path.Combine(workDir, Path.GetFileName(path));

            // Revit opens a copy, never the source file. An existing file of that name is
            // overwritten.
            File.Copy(path, copy, true);

            // A read-only attribute copied from the source is cleared, so the copy's transmission
            // data can be rewritten.
            try { File.SetAttributes(copy, FileAttributes.Normal); } catch { }

            // This must run before the open so the copy's links are not loaded.
            MarkReferencesTransmitted(copy);

            progress?.ReportProgress(activity + Lang.T(Resources.Strings.aMB(), Resources.Strings.aMb()), -1, -1, null);

            // Pause and cancel are checked before the expensive open. A cancelled run still passes
            // through the finally cleanup.
            if (progress is not null && !progress.WaitWhilePaused())
            {
                return null;
            }

            doc = OpenDocumentQuietly(app, copy);

            ElementCollector catalog = new()
            {
                Source = path,
                SourceName = Path.GetFileName(path),
                NextGen = withParams,
            };

            // Binding names are gathered only when parameters are catalogued.
            HashSet<string>? bindings = withParams ? ParameterBindingNames(doc) : null; // the host's parameter bindings

            List<Element> elements;
            using (FilteredElementCollector collector = new FilteredElementCollector(doc).WhereElementIsNotElementType().WhereElementIsViewIndependent())
            {
                elements = [.. collector.ToElements().Where(IsComparableElement)];
            }

            for (int i = 0; i < elements.Count; i++)
            {
                // Every 256 elements (i = 0, 256, 512, …), pause and cancel are honoured and
                // progress is reported.
                if ((i & 0xff) == 0)
                {
                    if (progress is not null && !progress.WaitWhilePaused())
                    {
                        return null;
                    }

                    progress?.ReportProgress(activity + Lang.T(Resources.Strings.CRy(), Resources.Strings.CRZ()), i, elements.Count, null);
                }

                try
                {
                    ElementEntry entry = CatalogElement(doc, elements[i], withParams, bindings);
                    // Entries are keyed by element id, so a repeated id keeps the last entry.
                    catalog.Values[entry.Id] = entry;
                }
                catch { } // one odd element must not sink the whole catalog
            }

            // The cache is written only after the full loop, so a cancelled run leaves no partial
            // cache.
            try { catalog.Save(cachePath); } catch { } // cache is best-effort

            return catalog;
        }
        finally
        {
            // The document is closed without saving before its folder is deleted. This runs on
            // success, cancel and exception alike.
            if (doc is not null)
            {
                try { doc.Close(false); } catch { }
            }

            try
            {
                if (Directory.Exists(workDir))
                {
                    Directory.Delete(workDir, true);
                }
            }
            catch { }
        }
    }

    /// <summary>Mark a just-made isolation copy as transmitted, with each of its Revit links set to its last saved path and not
    /// loaded on open. A copy without Revit links is not rewritten at all.</summary>
    internal static void MarkReferencesTransmitted(string copy)
    {
        try
        {
            ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(copy);
            TransmissionData? data = TransmissionData.ReadTransmissionData(modelPath);

            if (data is null)
            {
                return;
            }

            bool anyLink = false;

            foreach (ElementId id in data.GetAllExternalFileReferenceIds())
            {
                ExternalFileReference? reference = data.GetLastSavedReferenceData(id);

                if (reference is not null && reference.ExternalFileReferenceType == ExternalFileReferenceType.RevitLink)
                {
                    // The path and path type are kept as last saved. Only the load-on-open flag is
                    // turned off.
                    data.SetDesiredReferenceData(id, reference.GetPath(), reference.PathType, false); // same path and path type, not loaded
                    anyLink = true;
                }
            }

            // Without any Revit link, the transmission data is never written.
            if (!anyLink)
            {
                return;
            }

            data.IsTransmitted = true;

            TransmissionData.WriteTransmissionData(modelPath, data);
        }
        catch
        {
            // best-effort - the isolation copy keeps the project's links exactly as they are
        }
    }

    /// <summary>Open <paramref name="path"/> without auditing; a workshared model is first tried detached from central with all
    /// worksets open. Throws if no attempt yields a document.</summary>
    internal static Document OpenDocumentQuietly(Application app, string path)
    {
        ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);

        bool workshared = false;
        // If the file info cannot be read, the model is treated as not workshared and opened
        // plainly.
        try { workshared = BasicFileInfo.Extract(path).IsWorkshared; }
        catch { }

        string? detachError = null;

        if (workshared)
        {
            try
            {
                OpenOptions options = new()
                {
                    DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets,
                    Audit = false,
                };

                options.SetOpenWorksetsConfiguration(new(WorksetConfigurationOption.OpenAllWorksets));

                Document? doc = OpenQuiet.Open(app, modelPath, options);

                if (doc is not null)
                {
                    return doc;
                }
            }
            catch (Exception ex)
            {
                // The detached attempt's error is kept and takes precedence over a later
                // plain-open error.
                detachError = ex.Message;
            }
        }

        try
        {
            // A plain open is also the fallback when the detached open failed or returned nothing.
            Document? doc = OpenQuiet.Open(app, modelPath, new OpenOptions { Audit = false });

            if (doc is not null)
            {
                return doc;
            }
        }
        catch (Exception ex)
        {
            throw new Exception(detachError ?? ex.Message);
        }

        throw new Exception(detachError ?? Lang.T(Resources.Strings.aOe(), Resources.Strings.aOF()));
    }

    /// <summary>Model-category elements only; links, imports, elements without a category and the skipped categories are left out.</summary>
    private static bool IsComparableElement(Element element)
    {
        try
        {
            // Elements outside the model categories, links, imports and elements in the skipped
            // category ids are excluded. Any exception while reading the category also excludes
            // the element.
            return element is not RevitLinkInstance and not ImportInstance ? element.Category is null ? false : element.Category.CategoryType != CategoryType.Model ? false : !SkippedCategories.Contains(ElementIdHelper.GetValue(element.Category.Id)) : false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The names of the document's parameter bindings.</summary>
    private static HashSet<string> ParameterBindingNames(Document doc)
    {
        // Names are compared case-sensitively.
        HashSet<string> names = new(StringComparer.Ordinal);

        try
        {
            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();

            while (iterator.MoveNext())
            {
                if (iterator.Key is { } definition && !string.IsNullOrEmpty(definition.Name))
                {
                    _ = names.Add(definition.Name);
                }
            }
        }
        catch { }

        return names;
    }

    /// <summary>A built-in parameter's double value, or NaN when the element has none, it has no value or it is not a double.</summary>
    private static double DoubleParam(Element element, BuiltInParameter builtIn)
    {
        try
        {
            if (element.get_Parameter(builtIn) is { HasValue: true } parameter && parameter.StorageType == StorageType.Double)
            {
                return parameter.AsDouble();
            }
        }
        catch { }

        return double.NaN;
    }
    #endregion

    #region Diff
    /// <summary>The differences between two catalogs of a file pair: deleted and added elements, and for elements in both a changed
    /// category, or else a changed type, size, location and parameter values as the options ask. One row per changed element.</summary>
    public static List<DiffRow> CompareSnapshots(FilePair pair, ElementCollector catalogA, ElementCollector catalogB, CompareOptions options)
    {
        // Host rows carry the B file's name. Link rows carry the B name, or the A name when there
        // is no B name.
        string fileName = pair.IsHost ? pair.NameB : pair.NameB ?? pair.NameA;
        List<DiffRow> rows = [];

        // Deleted
        foreach (ElementEntry entry in catalogA.Values.Values)
        {
            if (!catalogB.Values.ContainsKey(entry.Id))
            {
                rows.Add(Row(entry, DiffLabels.Deleted, entry.TypeName, Resources.Strings.p(), Resources.Strings.p()));
            }
        }

        // Added
        foreach (ElementEntry entry in catalogB.Values.Values)
        {
            if (!catalogA.Values.ContainsKey(entry.Id))
            {
                rows.Add(Row(entry, DiffLabels.Added, Resources.Strings.p(), entry.TypeName, Resources.Strings.p()));
            }
        }

        // Only ids present in both catalogs reach the change checks.
        foreach (ElementEntry entryB in catalogB.Values.Values)
        {
            if (!catalogA.Values.TryGetValue(entryB.Id, out ElementEntry? entryA))
            {
                continue;
            }

            // A category change is the only row for that element, and type, size, location and
            // parameter checks are skipped.
            if (entryA.CategoryId != entryB.CategoryId)
            {
                rows.Add(Row(entryB, DiffLabels.Category, entryA.TypeName, entryB.TypeName, entryA.Category + Resources.Strings.bj() + entryB.Category)); // Category (the other checks are skipped then)
            }
            else
            {
                // The type counts as unchanged only when both its id and its name match.
                bool sameType = entryA.TypeId == entryB.TypeId && entryA.TypeName == entryB.TypeName;

                if (!sameType)
                {
                    rows.Add(Row(entryB, DiffLabels.Type, entryA.TypeName, entryB.TypeName, Resources.Strings.p()));
                }

                // Sizes are compared only when the type is unchanged, so a retyped element gets no
                // size row.
                if (options.Size && sameType)
                {
                    List<string> sizes = [];
                    AddSizeChange(sizes, Lang.T(Resources.Strings.CRz(), Resources.Strings.CrA()), entryA.Volume, entryB.Volume, ProjUnits.Volume, options.SizeTolPct);
                    AddSizeChange(sizes, Lang.T(Resources.Strings.BUb(), Resources.Strings.BUC()), entryA.Surface, entryB.Surface, ProjUnits.Area, options.SizeTolPct);
                    AddSizeChange(sizes, Lang.T(Resources.Strings.Cra(), Resources.Strings.CrB()), entryA.Length, entryB.Length, x => ProjUnits.Len(x, true), options.SizeTolPct);

                    if (sizes.Count > 0)
                    {
                        rows.Add(Row(entryB, DiffLabels.Size, entryA.TypeName, entryB.TypeName, string.Join(Resources.Strings.om(), sizes)));
                    }
                }

                if (options.Location)
                {
                    string? move = DescribeMove(entryA, entryB, options.MoveTolMm);

                    if (move is not null)
                    {
                        rows.Add(Row(entryB, DiffLabels.Location, entryA.TypeName, entryB.TypeName, move));
                    }
                }

                if (options.Params)
                {
                    // Parameters are compared only when both catalogs hold them.
                    if (entryA.Parameters != null && entryB.Parameters != null)
                    {
                        List<string> changes = [];

                        // Only parameters present on both sides are compared. One present on a
                        // single side is never reported.
                        foreach (KeyValuePair<string, string?> kv in entryB.Parameters)
                        {
                            if (entryA.Parameters.TryGetValue(kv.Key, out string? valueA))
                            {
                                // A null value is replaced by the same default on both sides
                                // before the ordinal comparison.
                                if (!string.Equals(valueA ?? Resources.Strings.p(), kv.Value ?? Resources.Strings.p(), StringComparison.Ordinal))
                                {
                                    changes.Add(kv.Key + Resources.Strings.oZ() + ClipValue(valueA) + Resources.Strings.bj() + ClipValue(kv.Value));
                                }
                            }
                        }

                        if (changes.Count > 0)
                        {
                            rows.Add(Row(entryB, DiffLabels.Params, entryA.TypeName, entryB.TypeName, string.Join(Resources.Strings.aUM(), changes)));
                        }
                    }
                }
            }
        }

        // Rows for the same element are combined into one.
        return MergeRows(rows);

        DiffRow Row(ElementEntry element, string kind, string typeA, string typeB, string? detail)
        {
            return new()
            {
                File = fileName,
                Id = element.Id,
                Kind = kind,
                Category = element.Category,
                TypeA = typeA,
                TypeB = typeB,
                Detail = detail ?? Resources.Strings.p(),
                PathA = pair.PathA,
                PathB = pair.PathB,
                IsHost = pair.IsHost,
            };
        }
    }

    /// <summary>Merge same-id rows into one diff row: the distinct Kind values and the non-empty details combine into a single row
    /// instead of one per kind.</summary>
    private static List<DiffRow> MergeRows(List<DiffRow> rows)
    {
        List<DiffRow> merged = [];

        // Grouping is by element id only. The first row keeps its file, category and types.
        foreach (IGrouping<long, DiffRow> group in rows.GroupBy(r => r.Id))
        {
            DiffRow first = group.First();

            if (group.Count() == 1)
            {
                merged.Add(first);
            }
            else
            {
                // Kinds are deduplicated in first-seen order, and empty details are dropped. The
                // first row is changed in place.
                first.Kind = string.Join(Resources.Strings.om(), group.Select(r => r.Kind).Distinct().ToArray());
                first.Detail = string.Join(Resources.Strings.eP(), group.Select(r => r.Detail).Where(d => !string.IsNullOrEmpty(d)).ToArray());

                merged.Add(first);
            }
        }

        return merged;
    }

    /// <summary>A parameter value for display: a placeholder when empty, clipped to <see cref="MaxParamValueLen"/> characters.</summary>
    private static string ClipValue(string? value)
    {
        value = string.IsNullOrEmpty(value) ? Lang.T(Resources.Strings.CrD(), Resources.Strings.Nl()) : value;

        // A longer value is cut to 60 characters with a suffix added. For example, a 75-character
        // value shows its first 60.
        return value.Length <= MaxParamValueLen ? value : value[..MaxParamValueLen] + Resources.Strings.le();
    }


    /// <summary>The move of an element between two catalogs, or null when it moved no more than <paramref name="tolMm"/> millimetres.
    /// Curve-based elements compare their end points - a flipped curve pairs each end with the other's nearer end, and an element
    /// with an end that stayed in place does not count as moved; other elements compare their location points.</summary>
    private static string? DescribeMove(ElementEntry entryA, ElementEntry entryB, double tolMm)
    {
        // There are 304.8 mm in a foot, so a 10 mm tolerance is about 0.0328 ft.
        double tolFt = tolMm / 304.8; // millimetres to feet

        double dx, dy, dz, distance;
        int startB, endB;

        if (entryA.Pts != null && entryB.Pts != null && entryA.Pts.Length == entryB.Pts.Length)
        {
            // Three values hold one point. Otherwise the values at offsets 0 and 3 are taken as
            // the two end points.
            if (entryA.Pts.Length == 3) // a single point
            {
                dx = entryB.Pts[0] - entryA.Pts[0]; dy = entryB.Pts[1] - entryA.Pts[1]; dz = entryB.Pts[2] - entryA.Pts[2];
            }
            else
            {
                // flipped, the same end of A now sits closer to B's other end
                bool mirrored = Distance3D(entryA.Pts, 0, entryB.Pts, 3) + Distance3D(entryA.Pts, 3, entryB.Pts, 0) < Distance3D(entryA.Pts, 0, entryB.Pts, 0) + Distance3D(entryA.Pts, 3, entryB.Pts, 3);
                startB = mirrored ? 3 : 0;
                endB = mirrored ? 0 : 3;

                double dA = Distance3D(entryA.Pts, 0, entryB.Pts, startB);
                double dB = Distance3D(entryA.Pts, 3, entryB.Pts, endB);
                // An element with either end within tolerance of its old spot is not reported as
                // moved, for example one stretched at a single end.
                if (Math.Min(dA, dB) <= tolFt) { return null; }

                // The move is the mean of the two end shifts. For example, ends (0,0,0),(10,0,0)
                // moving to (2,0,0),(12,0,0) give (2,0,0).
                dx = (entryB.Pts[startB] + entryB.Pts[endB] - entryA.Pts[0] - entryA.Pts[3]) / 2; dy = (entryB.Pts[startB + 1] + entryB.Pts[endB + 1] - entryA.Pts[1] - entryA.Pts[4]) / 2; dz = (entryB.Pts[startB + 2] + entryB.Pts[endB + 2] - entryA.Pts[2] - entryA.Pts[5]) / 2;
            }
        }
        else if (entryA.Pt != null && entryB.Pt != null)
        {
            // The two triples in Pt are averaged, and the move is the shift of that midpoint.
            dx = (entryB.Pt[0] + entryB.Pt[3] - (entryA.Pt[0] + entryA.Pt[3])) / 2f; dy = (entryB.Pt[1] + entryB.Pt[4] - (entryA.Pt[1] + entryA.Pt[4])) / 2f; dz = (entryB.Pt[2] + entryB.Pt[5] - (entryA.Pt[2] + entryA.Pt[5])) / 2f;
        }
        else
        {
            // Without comparable positions on both sides, no move is reported.
            return null;
        }

        distance = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));

        if (distance <= tolFt)
        {
            return null;
        }

        // Two variants of the same text are built, and Lang.T picks one.
        string textKo = Resources.Strings.Crb() + ProjUnits.Len(distance, true) + Resources.Strings.Pe() + ProjUnits.Len(dx, true) + Resources.Strings.CrC() + ProjUnits.Len(dy, true) + Resources.Strings.Crc() + ProjUnits.Len(dz, true) + Resources.Strings.bA();
        string textEn = Resources.Strings.CJo() + ProjUnits.Len(distance, true) + Resources.Strings.Pe() + ProjUnits.Len(dx, true) + Resources.Strings.CrC() + ProjUnits.Len(dy, true) + Resources.Strings.Crc() + ProjUnits.Len(dz, true) + Resources.Strings.bA();

        return Lang.T(textKo, textEn);
    }

    /// <summary>Distance between two points stored as coordinate triples at the given offsets.</summary>
    internal static double Distance3D(double[] a, int offsetA, double[] b, int offsetB)
    {
        // Three consecutive values are read at each offset, so each offset must leave room for two
        // more.
        return Math.Sqrt(((a[offsetA] - b[offsetB]) * (a[offsetA] - b[offsetB])) + ((a[offsetA + 1] - b[offsetB + 1]) * (a[offsetA + 1] - b[offsetB + 1])) + ((a[offsetA + 2] - b[offsetB + 2]) * (a[offsetA + 2] - b[offsetB + 2])));
    }

    #endregion
}
