using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace QUANOVIO.Shared
{
    // Picks ONE representative file per folder. A job normally drops the same
    // drawing several times — "FILE_R25.dwg", "FILE_R25_WITHFLAT.dwg", "FILE_R25_ALT.dwg" — in
    // the same folder; without this, a multi-select import creates an overlay per file and the
    // variants stack on top of each other.
    public static class PerFolder
    {
        // Dates written into the file name: "…-26-07-10.dwg", "…_2026-07-10.dxf", "…_240710.pdf",
        // and, only when none of those is found, a bare month-day pair.
        static readonly Regex NameDateShort =
            new Regex(@"(\d{2})[-_. ](\d{2})[-_. ](\d{2})(?!\d)", RegexOptions.Compiled);
        /// <summary>
        /// The lookbehind stops a four-digit year from being matched starting inside a longer digit
        /// run.
        /// </summary>
        static readonly Regex NameDateISO =
            new Regex(@"(?<!\d)(\d{4})[-_. ](\d{2})[-_. ](\d{2})(?!\d)", RegexOptions.Compiled);
        /// <summary>
        /// Six digits with no separators, read as two-digit year, month, day.
        /// </summary>
        static readonly Regex NameDateCompact =
            new Regex(@"(?<!\d)(\d{2})(\d{2})(\d{2})(?!\d)", RegexOptions.Compiled);
        /// <summary>
        /// Unlike the other patterns, a dot is not accepted as a separator here.
        /// </summary>
        static readonly Regex StampPair =
            new Regex(@"(?<!\d)(\d{2})[-_ ](\d{2})(?!\d)", RegexOptions.Compiled);

        // One representative file per folder — the newest, or with back > 0 the file that many
        // places further down the newest-first order.
        public static List<string> Pick(IEnumerable<string> files, int back)
        {
            if (files == null) return new List<string>();
            // A negative back is treated as 0, so it picks the newest.
            back = Math.Max(0, back);
            var picked = new List<string>();
            // Files flagged by SafeScan.IsRevitBackup are dropped before grouping, so they never
            // take a place in the ranking.
            var groups = files
                .Where(f => !string.IsNullOrEmpty(f) && !SafeScan.IsRevitBackup(f))
                .GroupBy(f => Dir(f), StringComparer.OrdinalIgnoreCase);
            foreach (var grp in groups)
            {
                // The same path given twice, even in different case, counts once, so a repeated
                // path cannot shift which file sits at index back.
                var ranked = NewestFirst(grp.Distinct(StringComparer.OrdinalIgnoreCase));
                // A folder with back or fewer distinct files contributes nothing.
                if (ranked.Count > back) picked.Add(ranked[back]);
            }
            // The result is ordered by path, not by age.
            return picked.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // The newest file of each folder.
        public static List<string> Latest(IEnumerable<string> files) { return Pick(files, 0); }

        // Directory part of a path — used as the per-folder dedupe key.
        public static string Dir(string path)
        {
            // GetFullPath normalises relative and ".." segments, so "a\..\b\x.dwg" and "b\x.dwg"
            // share a key. An invalid path falls back to the raw directory part.
            try { return Path.GetDirectoryName(Path.GetFullPath(path)) ?? ""; }
            catch { return Path.GetDirectoryName(path) ?? ""; }
        }

        // Most current first: modified time, then (for near-equal times) the date written into the
        // name, then the original order. The name date is extracted once per file before sorting.
        public static List<string> NewestFirst(IEnumerable<string> files)
        {
            var keyed = (files ?? Enumerable.Empty<string>())
                .Select((f, i) => (path: f,
                              idx: i,
                              write: TryLastWrite(f),
                              nameDate: NameDate(f)))
                .ToList();
            keyed.Sort((x, y) =>
            {
                // File sets are transferred by normal OS/network operations, so modified time is
                // the authoritative freshness signal. The filename date is metadata and may be
                // reused by a later/duplicate delivery; letting it outrank a genuinely newer file
                // can hide a changed drawing leg behind an apparently current overlay.
                double dtb = (y.write - x.write).TotalSeconds;
                // Example: 10:00:00 against 10:00:01.5 is inside the 2 s window, so the name date
                // decides. 10:00:00 against 10:00:03 is decided by modified time alone.
                if (Math.Abs(dtb) > 2)
                    return dtb > 0 ? 1 : -1;          // x written later → x is newer → first
                // Near-equal timestamps are where NAS transfers jitter. In that window, let the
                // filename date resolve the tie before the original order.
                if (x.nameDate != null && y.nameDate != null && x.nameDate.Value != y.nameDate.Value)
                    return y.nameDate.Value.CompareTo(x.nameDate.Value);
                // Inside the window, with no differing name dates, the later write still goes
                // first.
                if (dtb != 0)
                    return dtb > 0 ? 1 : -1;
                // List.Sort is not stable, so the index is what keeps tied files in input order.
                return x.idx.CompareTo(y.idx);                // equal → original order
            });
            return keyed.Select(k => k.path).ToList();
        }

        // Comparator form of NewestFirst — negative if a is the newer file.
        public static int CompareNewest(string a, string b)
        {
            var ordered = NewestFirst(new[] { a, b });
            // Never returns 0. On a full tie a comes out as the newer file.
            return string.Equals(ordered[0], a, StringComparison.OrdinalIgnoreCase) ? -1 : 1;
        }

        // The latest date written into the file NAME, or null if no date is legible. A bare
        // month-day pair counts only when no full date is found; it takes the current year, or
        // the previous one when that would put it more than a month ahead.
        public static DateTime? NameDate(string path)
        {
            string name;
            // A path with invalid characters yields null rather than throwing.
            try { name = Path.GetFileNameWithoutExtension(path) ?? ""; }
            catch { return null; }

            DateTime? best = null;
            Action<int, int, int> add = (y, m, dd) =>
            {
                // Day 31 still lets through dates like Feb 30. The DateTime constructor throws for
                // those, and the catch skips them.
                if (m < 1 || m > 12 || dd < 1 || dd > 31) return;
                try
                {
                    var d = new DateTime(y, m, dd);
                    if (best == null || d > best.Value) best = d;
                }
                catch { }
            };
            foreach (Match m in NameDateISO.Matches(name))
                add(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
            // Blanking ISO dates stops the short pattern, which has no lookbehind, from rereading
            // their last six digits.
            name = NameDateISO.Replace(name, " ");

            foreach (Match m in NameDateShort.Matches(name))
                add(2000 + int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
            // Blanking short dates keeps their digits away from the compact and pair patterns.
            name = NameDateShort.Replace(name, " ");

            // Example: "240710" gives 2000+24, so 2024-07-10.
            foreach (Match m in NameDateCompact.Matches(name))
                add(2000 + int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
            name = NameDateCompact.Replace(name, " ");

            // Any full date wins, and month-day pairs are only read when none was found.
            if (best != null) return best;

            int year = DateTime.Today.Year;
            foreach (Match m in StampPair.Matches(name))
            {
                int month = int.Parse(m.Groups[1].Value);
                int day = int.Parse(m.Groups[2].Value);
                // Feb 29 in a non-leap year passes this check, then throws below and is skipped.
                if (month < 1 || month > 12 || day < 1 || day > 31) continue;
                try
                {
                    var d = new DateTime(year, month, day);
                    // Example: today 2026-01-10 and "12-20" gives 2026-12-20. That is past
                    // 2026-02-10, so it becomes 2025-12-20.
                    if (d > DateTime.Today.AddDays(31)) d = d.AddYears(-1);
                    if (best == null || d > best.Value) best = d;
                }
                catch { }
            }
            return best;
        }

        // Modified time in UTC, MinValue when the file cannot be read.
        static DateTime TryLastWrite(string p)
        {
            // A missing file does not throw here. It reports 1601-01-01 UTC, so like MinValue it
            // sorts last.
            try { return File.GetLastWriteTimeUtc(p); }
            catch { return DateTime.MinValue; }
        }
    }
}
