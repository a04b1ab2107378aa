/*
 * Defines data holders for parameter copying and reads a shared parameter file into a GUID-keyed
 * map. Read decodes the file with ReadAllLines, indexes group lines first, then resolves each
 * parameter line's group through that index. ParamPlan and ApplyResult carry no behaviour here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;

namespace QUANOVIO.CopyParameter.Services
{
    public class ParamPlan
    {
        public Guid Guid;
        public string Name;
        public bool IsInstance;
        public ForgeTypeId Group;
        public List<int> Categories = new List<int>();
    }

    public static class SharedParamFileReader
    {
        public class Entry
        {
            public string File;
            public string Group;
            public string Name;
        }

        /// <summary>
        /// Returns an empty map for a blank path, a missing file or a read failure. Lines starting
        /// with '#' or '*', and lines with fewer than three tab-separated fields, are ignored.
        /// </summary>
        public static Dictionary<Guid, Entry> Read(string path)
        {
            var map = new Dictionary<Guid, Entry>();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return map;
            string fname;
            try { fname = Path.GetFileName(path); } catch { fname = path; }

            string[] lines;
            try { lines = ReadAllLines(path); } catch { return map; }

            var gmap = new Dictionary<string, string>(StringComparer.Ordinal);
            // First pass: group lines map the id in field 1 to the name in field 2, so a parameter
            // line can reference a group declared further down the file.
            foreach (var l in lines)
            {
                if (string.IsNullOrEmpty(l) || l[0] == '#' || l[0] == '*') continue;
                var f = l.Split('\t');
                if (f.Length < 3 || !string.Equals(f[0], Resources.Strings.bKn(), StringComparison.Ordinal)) continue;
                gmap[f[1]] = f[2];
            }

            foreach (var l in lines)
            {
                if (string.IsNullOrEmpty(l) || l[0] == '#' || l[0] == '*') continue;
                var f = l.Split('\t');
                if (f.Length < 3 || !string.Equals(f[0], Resources.Strings.bKO(), StringComparison.Ordinal)) continue;
                Guid g;
                if (!Guid.TryParse(f[1], out g)) continue;
                string gid = null;
                // The group id in field 5 is looked up only when the line has six or more fields;
                // an unknown id leaves Group null.
                if (f.Length >= 6) gmap.TryGetValue(f[5], out gid);
                // When a GUID appears more than once, the first line wins.
                if (!map.ContainsKey(g)) map[g] = new Entry { File = fname, Group = gid, Name = f[2] };
            }
            return map;
        }

        /// <summary>
        /// A UTF-16 byte order mark selects little- or big-endian decoding. Otherwise strict UTF-8
        /// is tried, then code page 949, then lenient UTF-8 if that also fails.
        /// </summary>
        private static string[] ReadAllLines(string p)
        {
            var bytes = File.ReadAllBytes(p);
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
                return Split(new UnicodeEncoding(false, true).GetString(bytes));
            if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
                return Split(new UnicodeEncoding(true, true).GetString(bytes));
            try { return Split(new UTF8Encoding(false, true).GetString(bytes)); }
            catch
            {
                try { return Split(Encoding.GetEncoding(949).GetString(bytes)); }
                catch { return Split(Encoding.UTF8.GetString(bytes)); }
            }
        }

        private static string[] Split(string s)
        {
            // Strips a leading U+FEFF left by a UTF-8 byte order mark. After the resource-based
            // Replace, any remaining CR becomes LF, so CR, LF and CR LF endings all split; the
            // resulting empty entries are skipped by Read.
            if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
            return s.Replace(Resources.Strings.gh(), Resources.Strings.aC()).Replace('\r', '\n').Split('\n');
        }
    }

    public class ApplyResult
    {
        public int Added;
        public int Updated;
        public int Skipped;
        public int Failed;
        public int Recreated;
        public List<string> Notes = new List<string>();
    }
}
