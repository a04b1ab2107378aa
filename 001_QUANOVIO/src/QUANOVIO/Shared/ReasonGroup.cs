using System;
using System.Collections.Generic;
using System.Linq;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// Collapse repeated reasons into one line per subject with the descriptions inlined,
    /// instead of N near-identical rows. Pure string work (no Revit API): every reason shaped
    /// "⚠ Label: subject" is grouped by its subject, anything else passes through untouched.
    /// Caps the inline list so a long group doesn't produce a huge line; the remainder is "+N more".
    /// </summary>
    public static class ReasonGroup
    {
        /// <summary>Group an ordered stream of reasons into one line per subject, every distinct
        /// description inlined. Extra lines of a reason are appended to its description.
        /// Ungroupable strings (no separator after a label) come back verbatim.</summary>
        public static List<string> Lines(IEnumerable<string> items, string mark = "⚠ ", int maxNames = 20)
        {
            var order = new List<string>();
            var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var kept = new List<string>();
            foreach (var raw in items ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Removing CR first lets CRLF input split on LF alone.
                string clean = raw.Replace("\r", "");
                // Lines after the first form a sub-list that is appended to the description.
                string detail = "";
                int pn = clean.IndexOf('\n');
                if (pn >= 0)
                {
                    // For example, "⚠ Clash: Pipe 3\nA\nB" has the description "Clash — A, B".
                    detail = " — " + string.Join(", ", clean.Substring(pn + 1).Split('\n')
                        .Select(t => t.Trim()).Where(t => t.Length > 0));
                    clean = clean.Substring(0, pn);
                }
                var s = clean.Trim();
                // Incoming severity marks are stripped, and every grouped line is re-marked with
                // `mark`.
                foreach (string sev in new[] { "⚠ ", "⛔ ", "■ " })
                    if (s.StartsWith(sev)) { s = s.Substring(sev.Length).TrimStart(); break; }
                // ": " is tried first and " — " only as a fallback. A separator at index 0 means
                // an empty label, which is treated as ungroupable.
                int sc = s.IndexOf(": ", StringComparison.Ordinal), adv = 2;
                if (sc <= 0) { sc = s.IndexOf(" — ", StringComparison.Ordinal); adv = 3; }
                if (sc <= 0) { kept.Add(raw.Trim()); continue; }    // ungroupable / malformed: verbatim
                string desc = s.Substring(0, sc).Trim() + detail;
                string subject = s.Substring(sc + adv).Trim();
                // Subjects are matched ordinally and output in order of first appearance.
                if (!groups.TryGetValue(subject, out var names))
                { groups[subject] = names = new List<string>(); order.Add(subject); }
                if (!names.Contains(desc)) names.Add(desc);         // exact repeats repeat no text
            }
            var lines = new List<string>();
            foreach (var subject in order)
            {
                var names = groups[subject];
                // For example, 25 distinct descriptions with maxNames 20 show 20 and append " (+5
                // more)".
                string extra = names.Count > maxNames
                    ? Lang.T($" (+{names.Count - maxNames} more)", $" (+{names.Count - maxNames} 個)")
                    : "";
                lines.Add(mark + subject + " — " + string.Join(", ", names.Take(maxNames)) + extra);
            }
            // Ungroupable lines always follow the grouped ones, whatever their input position.
            lines.AddRange(kept);
            return lines;
        }

        public static string Text(IEnumerable<string> items, string mark = "⚠ ", int maxNames = 20)
        { return string.Join("\n", Lines(items, mark, maxNames)); }
    }
}
