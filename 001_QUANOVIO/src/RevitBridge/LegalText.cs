/*
 * Loads legal document text from a folder next to the running assembly and turns its light markup
 * into plain text for display. Each loader returns null for any failure, and NormalizeText
 * converts null or empty into its empty result. NormalizeText works line by line: it drops
 * separator rows, rewrites table rows as joined cells, strips leading marker prefixes and removes
 * certain inline markers.
 */
namespace RevitBridge;

using System;
using System.IO;
using System.Text;

internal static class LegalText
{
    public const string PrivacyUrl = "https://product-site.example/privacy";
    public const string EulaUrl = "https://product-site.example/eula";

    public static string? LoadPrivacyText()
    {
        return LoadDocument(Resources.Strings.gq());
    }

    public static string? LoadEulaText()
    {
        return LoadDocument(Resources.Strings.gR());
    }

    /// <summary>
    /// Path is the assembly directory, then a fixed subfolder, then fileName. A missing location, a
    /// missing file, or any I/O exception all produce null instead of throwing.
    /// </summary>
    private static string? LoadDocument(string fileName)
    {
        try
        {
            // Location can be empty, for example when an assembly is loaded from bytes, and then
            // no directory can be derived.
            string? assemblyDirectory = Path.GetDirectoryName(typeof(LegalText).Assembly.Location);
            if (string.IsNullOrEmpty(assemblyDirectory))
            {
                return null;
            }

            string filePath = Path.Combine(Path.Combine(assemblyDirectory, Resources.Strings.gr()), fileName);
            if (!File.Exists(filePath))
            {
                return null;
            }

            return File.ReadAllText(filePath, Encoding.UTF8);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Cleans each line in order: separator rows are skipped, table rows are reformatted, trailing
    /// whitespace is trimmed, two prefixes are stripped, and inline markers are removed. Leading
    /// and trailing blank space of the whole result is then trimmed.
    /// </summary>
    public static string NormalizeText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Resources.Strings.p();
        }

        StringBuilder builder = new StringBuilder(text.Length);
        // One resource string is replaced by another before splitting on '\n', so every line
        // passes through the same per-line steps below.
        foreach (string rawLine in text.Replace(Resources.Strings.gh(), Resources.Strings.aC()).Split('\n'))
        {
            string line = rawLine;

            string trimmed = line.Trim();
            // A row that starts with the table marker and holds nothing but marker characters is
            // dropped entirely.
            if (trimmed.StartsWith(Resources.Strings.gS()) &&
                trimmed.Replace(Resources.Strings.gS(), Resources.Strings.p()).Replace(Resources.Strings.gs(), Resources.Strings.p()).Replace(Resources.Strings.cE(), Resources.Strings.p()).Trim().Length == 0)
            {
                continue;
            }

            if (trimmed.StartsWith(Resources.Strings.gS()))
            {
                // Outer '|' characters are trimmed first, so "| a | b |" yields the cells "a" and
                // "b", each then trimmed of spaces.
                string[] cells = trimmed.Trim('|').Split('|');
                for (int index = 0; index < cells.Length; index++)
                {
                    cells[index] = cells[index].Trim();
                }

                line = Resources.Strings.gT() + string.Join(Resources.Strings.gt(), cells);
            }

            line = line.TrimEnd();
            // Each call removes repeated prefix occurrences and the whitespace around them, or
            // leaves the line untouched when the prefix is absent.
            line = StripPrefix(line, Resources.Strings.X());
            line = StripPrefix(line, Resources.Strings.gU());
            line = line.Replace(Resources.Strings.gu(), Resources.Strings.p()).Replace(Resources.Strings.gV(), Resources.Strings.p());
            builder.AppendLine(line);
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// If the line, ignoring leading whitespace, does not start with prefix, it is returned
    /// unchanged, indentation included. Otherwise every back-to-back repeat is removed. Example:
    /// prefix "ab" turns "  abab text" into "text".
    /// </summary>
    private static string StripPrefix(string line, string prefix)
    {
        string rest = line.TrimStart();
        if (!rest.StartsWith(prefix))
        {
            return line;
        }

        while (rest.StartsWith(prefix))
        {
            rest = rest.Substring(prefix.Length);
        }

        return rest.TrimStart();
    }
}
