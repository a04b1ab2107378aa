/*
 * Maps filter conditions between an internal key, a label key and an alias using one fixed table
 * of twelve rows, and produces localized display text through Lang.T. NormalizeOperator turns any
 * of the three forms into the key. GetLocalizedOperator and GetDefaultOperatorLabel both go
 * through it, so every display lookup normalizes first. Null or empty input resolves to the first
 * row's key.
 */
using System.Collections.Generic;
using System.Linq;
using QUANOVIO.Shared;

namespace App.Failures
{
    // ---------------------------------------------------------------------------
    // Filter condition constants
    // ---------------------------------------------------------------------------

    internal static class FilterOperators
    {
        /// <summary>
        /// Plain-text condition names. EqualityOp holds the same text as EqualsOp, so comparing
        /// against either gives the same result.
        /// </summary>
        public const string EqualsOp = "Equals";
        public const string NotEqualsOp = "NotEquals";
        public const string ContainsOp = "Contains";
        public const string NotContainsOp = "NotContains";
        public const string StartsWithOp = "StartsWith";
        public const string EndsWithOp = "EndsWith";
        public const string GreaterThanOp = "GreaterThan";
        public const string LessThanOp = "LessThan";
        public const string GreaterOrEqualOp = "GreaterOrEqual";
        public const string LessOrEqualOp = "LessOrEqual";
        public const string IsEmptyOp = "IsEmpty";
        public const string IsNotEmptyOp = "IsNotEmpty";
        public const string EqualityOp = "Equals";

        // Localized labels of all operators, in table order.
        public static List<string> GetOperatorLabels() => Entries.Select(entry => Lang.T(entry.Label, entry.Alias)).ToList();

        // Table of filter conditions: internal key, label key and alias.
        // The alias is also passed to Lang.T as fallback text.
        private readonly struct OperatorEntry
        {
            /// <summary>
            /// Label is the key handed to Lang.T. Alias is both the fallback text for Lang.T and a
            /// third spelling that NormalizeOperator accepts.
            /// </summary>
            public readonly string Key, Label, Alias;
            public OperatorEntry(string key, string label, string alias) { Key = key; Label = label; Alias = alias; }
        }

        /// <summary>
        /// Row order matters. GetOperatorLabels returns labels in this order, and NormalizeOperator
        /// returns the first row whose key, label or alias equals the input. The first row's key is
        /// the default for null or empty input and for GetDefaultOperatorLabel, and that row also
        /// uses its key as its alias.
        /// </summary>
        private static readonly OperatorEntry[] Entries = new[]
        {
            new OperatorEntry(Resources.Strings.BbU(), Resources.Strings.ayv(), Resources.Strings.BbU()),
            new OperatorEntry(Resources.Strings.Bbu(), Resources.Strings.BRR(), Resources.Strings.BRr()),
            new OperatorEntry(Resources.Strings.BbV(), Resources.Strings.BRS(), Resources.Strings.BbV()),
            new OperatorEntry(Resources.Strings.Bbw(), Resources.Strings.BRs(), Resources.Strings.BRT()),
            new OperatorEntry(Resources.Strings.BbY(), Resources.Strings.BRt(), Resources.Strings.BRU()),
            new OperatorEntry(Resources.Strings.Bbv(), Resources.Strings.BRu(), Resources.Strings.BRV()),
            new OperatorEntry(Resources.Strings.BbX(), Resources.Strings.BRv(), Resources.Strings.BRW()),
            new OperatorEntry(Resources.Strings.BbW(), Resources.Strings.BRw(), Resources.Strings.BRX()),
            new OperatorEntry(Resources.Strings.BbZ(), Resources.Strings.BRx(), Resources.Strings.BRY()),
            new OperatorEntry(Resources.Strings.Bbx(), Resources.Strings.BRy(), Resources.Strings.BRZ()),
            new OperatorEntry(Resources.Strings.Bbz(), Resources.Strings.BRz(), Resources.Strings.BrA()),
            new OperatorEntry(Resources.Strings.Bby(), Resources.Strings.Bra(), Resources.Strings.BrB()),
        };

        // Localized label of the default operator.
        public static string GetDefaultOperatorLabel() => GetLocalizedOperator(Resources.Strings.BbU());

        // Normalises key, label or alias input to the internal key.
        public static string NormalizeOperator(string input)
        {
            // Null or empty input falls back to the first row's key, so GetLocalizedOperator(null)
            // yields the same text as GetDefaultOperatorLabel.
            if (string.IsNullOrEmpty(input)) return Resources.Strings.BbU();
            // The == comparison is ordinal and case-sensitive. Label here is the label key, not
            // the text Lang.T returns for it, so only the key, the label key or the alias will
            // match. Input that matches no row is returned unchanged.
            foreach (OperatorEntry entry in Entries)
                if (input == entry.Key || input == entry.Label || input == entry.Alias) return entry.Key;
            return input;
        }

        // Returns display string for an operator. Fallback = original.
        public static string GetLocalizedOperator(string input)
        {
            // Resolving to the key first lets callers pass any of the three forms. Input that
            // normalizes to no table key falls through and is returned as given.
            string key = NormalizeOperator(input);
            foreach (OperatorEntry entry in Entries)
                if (entry.Key == key) return Lang.T(entry.Label, entry.Alias);
            return input;
        }
    }
}
