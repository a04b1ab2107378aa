using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace RevitBridge
{
    /// <summary>
    /// Revit's own keyboard shortcuts (the user's KeyboardShortcuts.xml). Each ShortcutItem names a
    /// command (CommandId), its display name and its shortcuts joined by '#'. Add-in buttons have ids
    /// of the form "CustomCtrl_%...%Panel%Button".
    /// </summary>
    internal static class ProfileStore
    {
        internal sealed class ProfileEntry
        {
            public string Kind;

            public string Name;

            public string Tags;
        }

        private const string ItemName = "ShortcutItem";

        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "Revit", "Autodesk Revit 2026", "KeyboardShortcuts.xml");

        /// <summary>A missing or unreadable file gives no entries.</summary>
        public static List<ProfileEntry> LoadEntries()
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<ProfileEntry>();
                return XDocument.Load(FilePath).Descendants(ItemName).Select(x => new ProfileEntry
                {
                    Kind = (string)x.Attribute("CommandId"),
                    Name = (string)x.Attribute("CommandName"),
                    Tags = (string)x.Attribute("Shortcuts")
                }).ToList();
            }
            catch
            {
                return new List<ProfileEntry>();
            }
        }

        /// <summary>True for this add-in's own buttons (ids that carry its tab name), false for Revit's own
        /// commands and other add-ins' buttons.</summary>
        public static bool IsEnabled(ProfileEntry entry)
        {
            return entry.Kind != null && entry.Kind.StartsWith("CustomCtrl_", StringComparison.OrdinalIgnoreCase)
                && entry.Kind.Split('%').Contains(QUANOVIO.App.RibbonTabName, StringComparer.OrdinalIgnoreCase);
        }

        public static string GetDisplayName(ProfileEntry entry)
        {
            return entry.Name;
        }

        /// <summary>Normalized shortcut -> the entries that use it.</summary>
        public static Dictionary<string, List<ProfileEntry>> GroupByTag(IEnumerable<ProfileEntry> entries)
        {
            Dictionary<string, List<ProfileEntry>> groups = new Dictionary<string, List<ProfileEntry>>(StringComparer.OrdinalIgnoreCase);
            foreach (ProfileEntry entry in entries)
            {
                foreach (string tag in (entry.Tags ?? string.Empty).Split('#'))
                {
                    string key = ShortcutRegistry.NormalizeKey(tag);
                    if (key.Length == 0) continue;
                    if (!groups.TryGetValue(key, out List<ProfileEntry> list)) groups[key] = list = new List<ProfileEntry>();
                    list.Add(entry);
                }
            }
            return groups;
        }

        /// <summary>Takes the items of these command ids out of the file.</summary>
        public static void RemoveEntries(IEnumerable<string> kinds)
        {
            if (!File.Exists(FilePath)) return;
            HashSet<string> set = new HashSet<string>(kinds, StringComparer.OrdinalIgnoreCase);
            XDocument doc = XDocument.Load(FilePath);
            doc.Descendants(ItemName).Where(x => set.Contains((string)x.Attribute("CommandId") ?? string.Empty)).Remove();
            doc.Save(FilePath);
        }
    }
}
