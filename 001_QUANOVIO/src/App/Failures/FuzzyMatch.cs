/*
 * Compares two strings without regard to case and sorts the pair into an exact match, an affix
 * match (the first string at the start or end of a longer second string) or a fuzzy match. A fuzzy
 * match is scored from the longest common subsequence and the longest common substring. Match
 * builds a MatchResult, IsAcceptable applies the acceptance thresholds, and DescribeMatch and
 * GetMatchHint turn a result into display text. Order drops duplicate keys and then sorts
 * candidates by a rank and score the caller supplies; the int overload of IsAcceptable gives one
 * ordering value per match kind. Both dynamic-programming helpers keep only two rows, so memory
 * grows with the length of the second string.
 */
using System;

namespace App.Failures
{
    /// <summary>
    /// 두 문자열(대소문자 무시)의 일치 종류(정확 일치, 앞/뒤 포함, 유사)와 유사도를 계산하는 유틸리티.
    /// </summary>
    internal static class FuzzyMatch
    {
        /// <summary>
        /// Prefix also covers the case where the first string ends the second string, not only
        /// where it starts it.
        /// </summary>
        public enum MatchKind2 { None = 0, Exact = 1, Prefix = 2, Fuzzy = 3 }

        public struct MatchResult
        {
            public MatchKind2 Kind;
            public double Score;
            /// <summary>
            /// Holds the longest common subsequence of the lowered strings; it is set whenever both
            /// strings are non-empty, even if Kind stays None.
            /// </summary>
            public int SubsequenceLength;
        }

        public const double MinimumSimilarity = 0.05;

        public static MatchResult Match(string source, string target, bool allowExact = true, bool allowPrefix = true, bool allowFuzzy = true)
        {
            // Both sides are lowered with the invariant culture, so every comparison below ignores
            // case; a null input is replaced by Resources.Strings.p() before lowering.
            string left = (source ?? Resources.Strings.p()).ToLowerInvariant();
            string right = (target ?? Resources.Strings.p()).ToLowerInvariant();
            MatchResult result = new MatchResult { Kind = MatchKind2.None };

            // If either side is empty, the result is Kind None, Score 0 and SubsequenceLength 0.
            if (left.Length == 0 || right.Length == 0)
            {
                return result;
            }

            int subsequence = LongestCommonSubsequence(left, right);
            result.SubsequenceLength = subsequence;

            bool exact = right == left;
            // The target must be strictly longer than the source, so a longer source that holds
            // the target at one end falls through to the fuzzy branch; "abc" against "abcde"
            // counts as an affix match.
            bool affix = !exact && right.Length > left.Length && (right.StartsWith(left, StringComparison.Ordinal) ||
                      right.EndsWith(left, StringComparison.Ordinal));

            if (allowExact && exact)
            {
                result.Kind = MatchKind2.Exact;
                result.Score = 1d;
            }
            else if (allowPrefix && affix)
            {
                result.Kind = MatchKind2.Prefix;
                // The score is the fraction of the target that the source covers: "abc" in "abcde"
                // gives 3 / 5 = 0.6.
                result.Score = (double)left.Length / (double)right.Length;
            }
            else if (allowFuzzy && !exact)
            {
                int substring = LongestCommonSubstring(left, right);
                int longest = Math.Max(left.Length, right.Length);
                result.Kind = MatchKind2.Fuzzy;
                // Averages the two measures over the longer length, which keeps the score within
                // 0..1; "kitten" and "sitting" give subsequence 4 ("ittn"), substring 3 ("itt")
                // and longest 7, so the score is 7 / 14 = 0.5.
                result.Score = (subsequence + substring) / (2d * longest);
            }
            else if (allowFuzzy)
            {
                // 정확 일치 판정을 끈 상태에서 같은 문자열은 유사 일치 1.0으로 본다.
                result.Kind = MatchKind2.Fuzzy;
                result.Score = 1d;
            }

            return result;
        }

        public static bool IsAcceptable(MatchResult result)
        {
            // Exact and affix matches always pass; a fuzzy match needs at least three shared
            // characters in order and a score of 0.7 or more, so kitten/sitting at 0.5 fails.
            return result.Kind == MatchKind2.Exact || result.Kind == MatchKind2.Prefix || (result.Kind == MatchKind2.Fuzzy && result.SubsequenceLength >= 3 && result.Score >= 0.7);
        }

        /// <summary>
        /// Gives an ascending rank: Exact 0, Prefix 1, and 2 for Fuzzy and None.
        /// </summary>
        public static int IsAcceptable(MatchKind2 kind)
        {
            switch (kind)
            {
                case MatchKind2.Prefix: return 1;
                case MatchKind2.Exact: return 0;
                default: return 2;
            }
        }

        /// <summary>
        /// Candidates by rank, then by score (highest first); the sort is stable, so earlier tie-breaks stay. A key seen
        /// again (case ignored) is dropped, so each file is offered once.
        /// </summary>
        public static List<T> Order<T>(List<T> items, Func<T, int> rank, Func<T, double> score, Func<T, string> key)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Filtering runs before sorting, so the first item in input order keeps a duplicate
            // key; all null keys count as one key.
            return items.Where(i => seen.Add(key(i) ?? string.Empty)).OrderBy(rank).ThenByDescending(score).ToList();
        }

        public static int LongestCommonSubsequence(string first, string second)
        {
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
            {
                return 0;
            }

            int[] previous = new int[second.Length + 1];
            int[] current = new int[second.Length + 1];
            for (int i = 1; i <= first.Length; i++)
            {
                for (int j = 1; j <= second.Length; j++)
                {
                    // current[0] is never written and stays 0 in both arrays as the empty-prefix
                    // column; after a swap, stale values in current are overwritten before they
                    // are read.
                    current[j] = first[i - 1] == second[j - 1] ? previous[j - 1] + 1 : Math.Max(previous[j], current[j - 1]);
                }
                var swap = previous;
                previous = current;
                current = swap;
            }
            return previous[second.Length];
        }

        public static int LongestCommonSubstring(string first, string second)
        {
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
            {
                return 0;
            }

            int[] previous = new int[second.Length + 1];
            int[] current = new int[second.Length + 1];
            int longest = 0;
            for (int i = 1; i <= first.Length; i++)
            {
                for (int j = 1; j <= second.Length; j++)
                {
                    // A mismatch resets the run to 0, so each cell is the length of the common run
                    // ending at i-1 and j-1, and the largest cell is the answer.
                    current[j] = first[i - 1] == second[j - 1] ? previous[j - 1] + 1 : 0;
                    if (current[j] > longest)
                    {
                        longest = current[j];
                    }
                }
                var swap = previous;
                previous = current;
                current = swap;
            }
            return longest;
        }

        public static string DescribeMatch(MatchResult result)
        {
            switch (result.Kind)
            {
                case MatchKind2.Exact: return QUANOVIO.Shared.Lang.T(Resources.Strings.aaT(), Resources.Strings.aat());
                case MatchKind2.Prefix: return QUANOVIO.Shared.Lang.T(Resources.Strings.azJ(), Resources.Strings.aas());
                // Appends the score as a rounded percentage, so 0.5 becomes 50, followed by
                // Resources.Strings.Sd().
                case MatchKind2.Fuzzy: return QUANOVIO.Shared.Lang.T(Resources.Strings.BYh(), Resources.Strings.BYI()) + ((int)Math.Round(result.Score * 100d)).ToString() + Resources.Strings.Sd();
                default: return QUANOVIO.Shared.Lang.T(Resources.Strings.BYg(), Resources.Strings.BYH());
            }
        }

        public static string GetMatchHint(MatchResult result)
        {
            switch (result.Kind)
            {
                case MatchKind2.Exact: return Resources.Strings.BYi();
                case MatchKind2.Prefix: return Resources.Strings.BYJ();
                // Fuzzy scores of 0.8 or more share the hint used for Exact; scores from 0.5 up to
                // 0.8 and scores below 0.5 each get a hint of their own.
                case MatchKind2.Fuzzy: return result.Score >= 0.8 ? Resources.Strings.BYi() : (result.Score >= 0.5 ? Resources.Strings.BYK() : Resources.Strings.BYj());
                default: return Resources.Strings.atR();
            }
        }
    }
}
