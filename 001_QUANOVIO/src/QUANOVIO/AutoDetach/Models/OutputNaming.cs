using QUANOVIO.Shared;
using System;
using System.IO;
using Strings = Resources.Strings;

namespace QUANOVIO.AutoDetach.Models
{
    /// <summary>
    /// Resolves the detached/purged output filename with a mandatory "_detached"/"_purged" suffix.
    /// Optionally strips a trailing central-file token before adding the suffix.
    /// </summary>
    public static class OutputNaming
    {
        public const string DetachSuffix = "_detached";
        public const string PurgeSuffix = "_purged";

        private static readonly string[] CentralTokens =
        {
            Strings.apU(),
            Strings.atm(),
            Strings.atN()
        };

        private static readonly char[] Separators = { '_', '-', ' ' };

        /// <summary>
        /// Builds the output path: suffix applied once, extension appended.
        /// </summary>
        public static string BuildOutputPath(string outputFolder, string sourcePath, string suffix, bool stripCentralToken = false)
        {
            string baseName = System.IO.Path.GetFileNameWithoutExtension(sourcePath);
            if (stripCentralToken)
                baseName = StripCentralToken(baseName);

            // The suffix is added only once and the check ignores case: "Tower_DETACHED" is kept
            // as it is.
            if (!baseName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                baseName += suffix;

            // The extension from Strings.agL() is always used, whatever the source file's
            // extension was.
            return System.IO.Path.Combine(outputFolder, baseName + Strings.agL());
        }

        /// <summary>
        /// Strips a trailing central token (and any adjacent separators) from a base name.
        /// Loops until no further token can be removed.
        /// Only treats the token as a suffix when it ends the name and is preceded by a separator,
        /// and never strips the name down to nothing.
        /// </summary>
        public static string StripCentralToken(string baseName)
        {
            if (string.IsNullOrWhiteSpace(baseName))
                return baseName;

            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (string rawToken in CentralTokens)
                {
                    // A name no longer than the token is left alone, so the result is never empty.
                    if (baseName.Length <= rawToken.Length)
                        continue;
                    if (!baseName.EndsWith(rawToken, StringComparison.OrdinalIgnoreCase))
                        continue;
                    int sepIndex = baseName.Length - rawToken.Length - 1;
                    // The token must follow a separator, so a name that merely ends in the same
                    // letters is untouched.
                    if (sepIndex < 0 || Array.IndexOf(Separators, baseName[sepIndex]) < 0)
                        continue;
                    // Separators left before the token are trimmed as well: "Tower - " plus a
                    // token becomes "Tower".
                    string stripped = baseName.Substring(0, sepIndex).TrimEnd(Separators);
                    if (stripped.Length == 0)
                        continue;
                    baseName = stripped;
                    changed = true;
                    // Restarting from the first token strips stacked tokens whatever their order.
                    break;
                }
            }
            return baseName;
        }
    }
}
