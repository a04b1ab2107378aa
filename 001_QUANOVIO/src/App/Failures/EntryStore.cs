/*
 * Keeps a small XML file in the user's application-data folder that maps a text key to a pair of
 * strings. Find reads the file on each call and returns the pair for a key, and Save2 rewrites the
 * whole file with that key's entry replaced. Keys match without regard to case. Both methods
 * swallow every exception, so a failed read is reported as no entry and a failed write is silently
 * lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;

namespace App.Failures
{
    internal static class EntryStore
    {
        /// <summary>
        /// Rebuilt on every access; the folder is created each time, and a failure to create it is
        /// ignored, leaving later file calls to fail inside their own try blocks.
        /// </summary>
        private static string FilePath
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Strings.cg(), Resources.Strings.ff());
                try { Directory.CreateDirectory(folder); } catch { }
                return Path.Combine(folder, Resources.Strings.Bvm());
            }
        }

        public static Tuple<string, string> Find(string key)
        {
            // A null or empty key, a missing file, a missing root, no matching entry or any load
            // error all yield null.
            if (string.IsNullOrEmpty(key)) return null;
            try
            {
                if (!File.Exists(FilePath)) return null;
                var root = XDocument.Load(FilePath).Root;
                var entry = root?.Elements(Resources.Strings.BvN()).FirstOrDefault(element => string.Equals((string)element.Attribute(Resources.Strings.BvP()), key, StringComparison.OrdinalIgnoreCase));
                if (entry == null) return null;
                // A missing attribute is replaced by Resources.Strings.Bui() rather than null, so
                // both tuple items are filled in.
                return Tuple.Create((string)entry.Attribute(Resources.Strings.Bvn()) ?? Resources.Strings.Bui(), (string)entry.Attribute(Resources.Strings.BvO()) ?? Resources.Strings.Bui());
            }
            catch { return null; }
        }

        public static void Save2(string key, string first, string second)
        {
            if (string.IsNullOrEmpty(key)) return;
            try
            {
                XElement root = null;
                if (File.Exists(FilePath))
                {
                    // An unreadable file falls through to a fresh root, so the next save replaces
                    // its content.
                    try { root = XDocument.Load(FilePath).Root; } catch { }
                }
                if (root == null) root = new XElement(Resources.Strings.Bvo());
                // Removes every entry with this key, duplicates included, so exactly one remains
                // after the Add.
                root.Elements(Resources.Strings.BvN()).Where(element => string.Equals((string)element.Attribute(Resources.Strings.BvP()), key, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(element => element.Remove());
                root.Add(new XElement(Resources.Strings.BvN(), new XAttribute(Resources.Strings.BvP(), key), new XAttribute(Resources.Strings.Bvn(), first ?? Resources.Strings.Bui()), new XAttribute(Resources.Strings.BvO(), second ?? Resources.Strings.Bui())));
                new XDocument(root).Save(FilePath);
            }
            catch { }
        }
    }
}
