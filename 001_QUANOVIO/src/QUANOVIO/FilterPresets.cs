/*
 * Saves, loads and deletes named filter settings in a per-user, line-based text file, and imports
 * an older JSON file when no text file exists yet. Every public call reloads the whole store
 * through LoadPresets, changes the dictionary and rewrites the file through _writeText, so nothing
 * is cached between calls. LoadPresets sets the shared static _loadFailed flag. SavePreset and
 * DeletePreset check that flag right after loading and throw, so a store that could not be read is
 * never overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QUANOVIO.Shared;

namespace QUANOVIO
{
    /// <summary>
    /// One saved filter set. Every list starts out empty, so the text parser can add to CategoryIds
    /// without a null check.
    /// </summary>
    public class FilterPreset
    {
        public List<int> CategoryIds { get; set; } = new List<int>();
        public List<string> CategoryNames { get; set; } = new List<string>();
        public List<int> TypeIds { get; set; } = new List<int>();
        public List<int> LevelIds { get; set; } = new List<int>();
        public List<string> Parameters { get; set; } = new List<string>();
        
        public bool CategoryActive { get; set; }
        public bool TypeActive { get; set; }
        public bool LevelActive { get; set; }
        public bool ParameterActive { get; set; }
        public bool IncludeLinks { get; set; }
        public bool NotEquals { get; set; }
        public bool Contains { get; set; }
    }

    public static class FilterPresetManager
    {
        /// <summary>
        /// If any step throws, this returns an empty string. Path.Combine then yields the bare file
        /// names, so the paths below become relative.
        /// </summary>
        private static string GetSettingsFolder()
        {
            // %AppData%\Roaming\PELNOLIA\PELNOLIA_2027
            try
            {
                string s = System.IO.Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.ApplicationData), "PELNOLIA", "PELNOLIA_2027");
                if (!System.IO.Directory.Exists(s))
                    System.IO.Directory.CreateDirectory(s);
                return s;
            }
            catch { return System.String.Empty; }
        }

        /// <summary>
        /// Both paths are recomputed on each access, which calls GetSettingsFolder and may create
        /// the folder each time.
        /// </summary>
        private static string TextPath =>
            System.IO.Path.Combine(GetSettingsFolder(), "FilterConfig.txt");
        private static string OldJsonPath =>
            System.IO.Path.Combine(GetSettingsFolder(), "filter_presets.json");

        // Set by LoadPresets when a store could not be read, so it is not overwritten.
        private static bool _loadFailed;

        /// <summary>
        /// Uses ordinal keys, so names that differ only in case are separate presets. If both
        /// stores exist, the text file wins. With neither file present, the result is an empty
        /// dictionary and _loadFailed stays false.
        /// </summary>
        public static Dictionary<string, FilterPreset> LoadPresets()
        {
            var presets = new Dictionary<string, FilterPreset>(StringComparer.Ordinal);
            // Reset on every call, so the flag describes only this read for the callers that check
            // it next.
            _loadFailed = false;
            try
            {
                // Preferred: human-readable text store.
                if (File.Exists(TextPath))
                {
                    _parseText(File.ReadAllLines(TextPath, Encoding.UTF8), presets);
                    return presets;
                }
                // Back-compat: one-time import of the legacy JSON, then migrate to text.
                if (File.Exists(OldJsonPath))
                {
                    try
                    {
                        _loadPresetsLegacyJson(presets);
                        // The text file is written only when the import found at least one preset.
                        // Later calls then find it and never read the JSON again.
                        if (presets.Count > 0) _writeText(presets); // migrate to text
                    }
                    catch { _loadFailed = true; }
                }
            }
            catch { _loadFailed = true; }
            // After a failure this can still hold the presets parsed before the exception, so
            // callers that modify the store must check _loadFailed first.
            return presets;
        }

        /// <summary>
        /// Read, modify, write: an existing preset with the same name is replaced. Any exception
        /// from writing reaches the caller.
        /// </summary>
        public static void SavePreset(string name, FilterPreset preset)
        {
            var presets = LoadPresets();
            if (_loadFailed) throw new IOException("Filter presets could not be read.");
            presets[name] = preset;
            _writeText(presets);
        }

        /// <summary>
        /// Returns null when the name is absent. It does not check _loadFailed, so an unreadable
        /// store looks the same as a missing preset.
        /// </summary>
        public static FilterPreset LoadPreset(string name)
        {
            var presets = LoadPresets();
            return presets.TryGetValue(name, out var preset) ? preset : null;
        }

        /// <summary>
        /// The file is rewritten only when the name existed. Otherwise the call changes nothing.
        /// </summary>
        public static void DeletePreset(string name)
        {
            var presets = LoadPresets();
            if (_loadFailed) throw new IOException("Filter presets could not be read.");
            if (presets.Remove(name))
            {
                _writeText(presets);
            }
        }

        // ---- text store ---------------------------------------------------------------
        // Line-based: [preset] header, then cat=/catname=/param=/flags=/opts= lines.
        private static void _writeText(Dictionary<string, FilterPreset> presets)
        {
            // Writes each preset as a header plus five lines. For example, CategoryIds [1,2] with
            // only CategoryActive set gives "cat=1,2" and "flags=1,0". The first line starts with
            // '#', so _parseText skips it.
            var sb = new StringBuilder();
            sb.AppendLine("# === VELLETO Filter Presets (each [name] block is one saved filter set) ===");
            foreach (var kv in presets)
            {
                // A null value is written as an all-default preset rather than being skipped.
                var p = kv.Value ?? new FilterPreset();
                sb.AppendLine("[" + _escape(kv.Key) + "]");
                sb.AppendLine("cat=" + string.Join(",", p.CategoryIds ?? new List<int>()));
                // Items are joined with tabs. _escape turns real tabs into "\t", so a raw tab can
                // only be a separator.
                sb.AppendLine("catname=" + string.Join("\t", (p.CategoryNames ?? new List<string>()).Select(_escape)));
                sb.AppendLine("param=" + string.Join("\t", (p.Parameters ?? new List<string>()).Select(_escape)));
                sb.AppendLine("flags=" + (p.CategoryActive ? "1" : "0") + "," + (p.ParameterActive ? "1" : "0"));
                sb.AppendLine("opts=" + (p.IncludeLinks ? "1" : "0") + "," + (p.NotEquals ? "1" : "0") + "," + (p.Contains ? "1" : "0"));
            }
            // The UTF-8 encoding here writes a byte order mark, which File.ReadAllLines with UTF8
            // strips again on load.
            SafeFile.WriteAllText(TextPath, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Lines before the first header, lines without '=' and unknown keys are all ignored. Only
        /// the first '=' splits, so a value may itself contain '='.
        /// </summary>
        private static void _parseText(string[] lines, Dictionary<string, FilterPreset> presets)
        {
            FilterPreset cur = null;
            foreach (var raw in lines)
            {
                var line = raw ?? string.Empty;
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]") && line.Length >= 2)
                {
                    cur = new FilterPreset();
                    // A repeated header replaces the earlier preset of that name. "[]" gives the
                    // empty name.
                    presets[_unescape(line.Substring(1, line.Length - 2))] = cur;
                    continue;
                }
                if (cur == null) continue;
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key = line.Substring(0, eq);
                var val = line.Substring(eq + 1);
                // Keys match exactly and are case-sensitive. For catname and param, an empty value
                // becomes an empty list rather than one empty string.
                if (key == "cat")
                {
                    // Tokens that are not numbers are dropped: "cat=1,x,3" gives [1,3].
                    foreach (var tok in val.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        if (int.TryParse(tok.Trim(), out var id)) cur.CategoryIds.Add(id);
                }
                else if (key == "catname") cur.CategoryNames = val.Length == 0 ? new List<string>() : val.Split('\t').Select(_unescape).ToList();
                else if (key == "param") cur.Parameters = val.Length == 0 ? new List<string>() : val.Split('\t').Select(_unescape).ToList();
                else if (key == "flags")
                {
                    // Missing fields read as false: "flags=1" sets CategoryActive and leaves
                    // ParameterActive false.
                    var f = val.Split(',');
                    cur.CategoryActive = f.Length > 0 && f[0] == "1";
                    cur.ParameterActive = f.Length > 1 && f[1] == "1";
                }
                else if (key == "opts")
                {
                    var f = val.Split(',');
                    cur.IncludeLinks = f.Length > 0 && f[0] == "1";
                    cur.NotEquals = f.Length > 1 && f[1] == "1";
                    cur.Contains = f.Length > 2 && f[2] == "1";
                }
            }
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added for tab and newline are not
        /// escaped twice. For example, "a&lt;tab&gt;b" becomes "a\tb". Carriage returns are removed
        /// and do not come back on load.
        /// </summary>
        private static string _escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "");
        private static string _unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < (s ?? "").Length; i++)
            {
                // A backslash followed by 't' or 'n' becomes a tab or newline. Any other escaped
                // character is kept as is, so "\\" gives one backslash. A backslash at the very
                // end is kept.
                if (s[i] == '\\' && i + 1 < s.Length) { i++; sb.Append(s[i] == 't' ? '\t' : s[i] == 'n' ? '\n' : s[i]); }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        // ---- legacy JSON import -------------------------------------------------------
        private static void _loadPresetsLegacyJson(Dictionary<string, FilterPreset> presets)
        {
            // The whole file is scanned by hand, with one cursor, jsonPosition, shared by
            // ReadString and the loop below.
            string jsonText = File.ReadAllText(OldJsonPath, Encoding.UTF8);

            int jsonPosition = 0;

            // Skips to the next quote, reads up to the next unescaped quote and leaves the cursor
            // just past it. Only \n and \t are translated; other escapes keep the character after
            // the backslash.
            string ReadString()
            {
                while (jsonPosition < jsonText.Length && jsonText[jsonPosition] != '"')
                    jsonPosition++;
                jsonPosition++;
                var sb = new StringBuilder();
                while (jsonPosition < jsonText.Length && jsonText[jsonPosition] != '"')
                {
                    if (jsonText[jsonPosition] == '\\' && jsonPosition + 1 < jsonText.Length)
                    {
                        jsonPosition++;
                        char c = jsonText[jsonPosition];
                        sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
                    }
                    else
                    {
                        sb.Append(jsonText[jsonPosition]);
                    }
                    jsonPosition++;
                }
                jsonPosition++;
                return sb.ToString();
            }

            // Each pass reads the next quoted string as a preset name and then the next '{' block
            // as its value. Searching for a quote skips the file's opening brace.
            while (jsonPosition < jsonText.Length)
            {
                // Find preset name (key)
                int nameStart = jsonText.IndexOf('"', jsonPosition);
                if (nameStart < 0) break;
                jsonPosition = nameStart;
                string presetName = ReadString();

                // Find value object
                int valueStart = jsonText.IndexOf('{', jsonPosition);
                if (valueStart < 0) break;

                // Find matching closing brace
                int braceCount = 0;
                // Depth counting from the opening brace. If the block never closes, valueEnd stays
                // at valueStart and the content is just "{".
                int valueEnd = valueStart;
                for (int i = valueStart; i < jsonText.Length; i++)
                {
                    if (jsonText[i] == '{') braceCount++;
                    else if (jsonText[i] == '}')
                    {
                        braceCount--;
                        if (braceCount == 0)
                        {
                            valueEnd = i;
                            break;
                        }
                    }
                }

                string valueContent = jsonText.Substring(valueStart, valueEnd - valueStart + 1);
                var preset = new FilterPreset();

                // Only these four properties are read from each block. Everything else keeps the
                // FilterPreset defaults.
                preset.CategoryIds = ParseIntList(valueContent, "CategoryIds");
                preset.Parameters = ParseStringList(valueContent, "Parameters");
                preset.CategoryActive = ParseBool(valueContent, "CategoryActive");
                preset.ParameterActive = ParseBool(valueContent, "ParameterActive");

                presets[presetName] = preset;
                // The next search starts after this block's closing brace.
                jsonPosition = valueEnd + 1;
            }
        }

        // Legacy JSON helpers (kept so existing JSON presets can be imported)
        private static string GetArrayContent(string content, string propertyName)
        {
            // Returns the text between the first '[' after the property name and the next ']'. For
            // example, "\"CategoryIds\": [3, 5]" gives "3, 5". If the property or the brackets are
            // missing, it returns an empty string.
            int idx = content.IndexOf("\"" + propertyName + "\"");
            if (idx < 0) return "";

            int open = content.IndexOf('[', idx);
            int close = content.IndexOf(']', open < 0 ? idx : open);
            if (open >= 0 && close >= 0)
            {
                return content.Substring(open + 1, close - open - 1);
            }
            return "";
        }

        private static List<int> ParseIntList(string content, string propertyName)
        {
            var list = new List<int>();
            var arrayContent = GetArrayContent(content, propertyName);
            // Empty pieces are removed and pieces that are not numbers are skipped, so "3, ,x,5"
            // gives [3,5].
            foreach (var part in arrayContent.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part.Trim(), out int value))
                {
                    list.Add(value);
                }
            }
            return list;
        }

        private static List<string> ParseStringList(string content, string propertyName)
        {
            var list = new List<string>();
            var arrayContent = GetArrayContent(content, propertyName);
            
            int pos = 0;
            while (pos < arrayContent.Length)
            {
                // Each item runs from a quote to the next unescaped quote. A backslash makes the
                // following character literal, with no \n or \t translation.
                int start = arrayContent.IndexOf('"', pos);
                if (start < 0) break;
                
                int end = start + 1;
                var sb = new StringBuilder();
                
                while (end < arrayContent.Length && arrayContent[end] != '"')
                {
                    if (arrayContent[end] == '\\' && end + 1 < arrayContent.Length)
                    {
                        end++;
                    }
                    sb.Append(arrayContent[end]);
                    end++;
                }
                
                list.Add(sb.ToString());
                pos = end + 1;
            }
            
            return list;
        }

        private static bool ParseBool(string content, string propertyName)
        {
            int idx = content.IndexOf("\"" + propertyName + "\"");
            if (idx < 0) return false;
            
            // Takes the text after the first colon that follows the name. Any value that starts
            // with "true", in any case, is true. Everything else, and a missing property, is
            // false.
            int colonIdx = content.IndexOf(':', idx);
            if (colonIdx < 0) return false;
            
            var value = content.Substring(colonIdx + 1).TrimStart();
            return value.StartsWith("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
