using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;
using QUANOVIO.Favorites;

namespace RevitBridge
{
    // Per-user shortcut keys of commands, kept under HKCU as "<command key>\t<shortcut>" pairs separated by ';'
    internal static class ShortcutRegistry
    {
        /// <summary>
        /// Commands.cs
        /// </summary>
        private const string RegistryPath = @"Software\QUANOVIO";
        private const string ShortcutsValue = "Shortcuts";
        private const char PairSeparator = ';';
        private const char KeySeparator = '\t';

        // Marker of the one-time shortcut migration
        private const string MigratedMarker = "ShortcutsMigrated";

        // Command key -> shortcut text
        public static Dictionary<string, string> LoadShortcuts()
        {
            // Case-insensitive keys, so pairs differing only in case collapse, and the later one
            // wins.
            Dictionary<string, string> Hidden = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Resources.Strings.RO()))
                {
                    string text = ((registryKey != null) ? (registryKey.GetValue(Resources.Strings.rX()) as string) : null);
                    bool flag = string.IsNullOrEmpty(text);
                    if (flag)
                    {
                        return Hidden;
                    }
                    // Empty pairs from doubled or trailing ';' are dropped.
                    string[] array = text.Split(new char[]
                    {
                        ';'
                    }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string text2 in array)
                    {
                        string[] array2 = text2.Split(new char[]
                        {
                            '\t'
                        });
                        // Pairs with a blank side are skipped. Fields after the second are
                        // ignored.
                        bool flag2 = array2.Length >= 2 && !string.IsNullOrWhiteSpace(array2[0]) && !string.IsNullOrWhiteSpace(array2[1]);
                        if (flag2)
                        {
                            Hidden[array2[0].Trim()] = array2[1].Trim();
                        }
                    }
                }
            }
            catch
            {
            }
            // A read failure returns whatever pairs were parsed before it, or an empty map.
            return Hidden;
        }
        /// <summary>
        /// Replaces the whole stored value. A null or all-blank map stores an empty value rather
        /// than deleting it. Keys and shortcuts must not contain ';' or a tab, or they split
        /// differently when reloaded.
        /// </summary>
        public static void SaveShortcuts(Dictionary<string, string> Hidden)
        {
            string text = string.Empty;
            bool flag = Hidden != null;
            if (flag)
            {
                foreach (KeyValuePair<string, string> keyValuePair in Hidden)
                {
                    bool flag2 = !string.IsNullOrWhiteSpace(keyValuePair.Key) && !string.IsNullOrWhiteSpace(keyValuePair.Value);
                    if (flag2)
                    {
                        bool flag3 = text.Length > 0;
                        if (flag3)
                        {
                            text += ';';
                        }
                        text = text + keyValuePair.Key.Trim() + '\t' + keyValuePair.Value.Trim();
                    }
                }
            }
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Resources.Strings.RO()))
                {
                    bool flag4 = registryKey != null;
                    if (flag4)
                    {
                        registryKey.SetValue(Resources.Strings.rX(), text);
                    }
                }
            }
            catch
            {
            }
            // Runs even when the write failed, so the hook rebuilds from whatever the registry now
            // holds.
            KeyboardHook.RefreshShortcutMap();
        }

        // Normalized shortcut -> command key ('#' separates several shortcuts of one command)
        public static Dictionary<string, string> BuildKeyIndex()
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> keyValuePair in LoadShortcuts())
            {
                char[] array = new char[]
                {
                    '#'
                };
                // One command may hold several shortcuts joined by '#'. Each part is indexed
                // separately, and parts that normalize to an empty key are skipped.
                string[] array2 = keyValuePair.Value.Split(array);
                for (int i = 0; i < array2.Length; i++)
                {
                    string key = NormalizeKey(array2[i]);
                    bool flag = key.Length != 0;
                    if (flag)
                    {
                        // When two commands claim one shortcut, the command enumerated first keeps
                        // it.
                        bool flag2 = !dictionary.ContainsKey(key);
                        if (flag2)
                        {
                            dictionary[key] = keyValuePair.Key;
                        }
                    }
                }
            }
            return dictionary;
        }
        public static string NormalizeKey(string Key)
        {
            bool flag = string.IsNullOrWhiteSpace(Key);
            string result;
            if (flag)
            {
                result = Resources.Strings.p();
            }
            else
            {
                // Uppercased invariantly, so matching ignores case.
                string text = Key.Trim().Replace(Resources.Strings.gI(), Resources.Strings.p()).ToUpperInvariant();
                bool flag2 = text.IndexOf('+') < 0;
                if (flag2)
                {
                    result = text;
                }
                else
                {
                    bool flag3 = false;
                    bool flag4 = false;
                    bool flag5 = false;
                    string part = Resources.Strings.p();
                    string[] array = text.Split(new char[]
                    {
                        '+'
                    });
                    // Empty parts from "++" are skipped. Of several non-modifier parts only the
                    // last is kept.
                    foreach (string text2 in array)
                    {
                        bool flag6 = text2.Length == 0;
                        if (!flag6)
                        {
                            bool flag7 = text2 == Resources.Strings.rx() || text2 == Resources.Strings.rY();
                            if (flag7)
                            {
                                flag3 = true;
                            }
                            else
                            {
                                bool flag8 = text2 == Resources.Strings.ry();
                                if (flag8)
                                {
                                    flag4 = true;
                                }
                                else
                                {
                                    bool flag9 = text2 == Resources.Strings.rZ();
                                    if (flag9)
                                    {
                                        flag5 = true;
                                    }
                                    else
                                    {
                                        part = text2;
                                    }
                                }
                            }
                        }
                    }
                    // Modifiers are emitted in a fixed order whatever order they were typed in.
                    // ProcessKeyDown builds chords in this same order, or chords never match.
                    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                    bool flag10 = flag3;
                    if (flag10)
                    {
                        stringBuilder.Append(Resources.Strings.rz());
                    }
                    bool flag11 = flag4;
                    if (flag11)
                    {
                        stringBuilder.Append(Resources.Strings.SA());
                    }
                    bool flag12 = flag5;
                    if (flag12)
                    {
                        stringBuilder.Append(Resources.Strings.Sa());
                    }
                    stringBuilder.Append(part);
                    result = stringBuilder.ToString();
                }
            }
            return result;
        }

        // Moves the shortcuts of the profile entries into the registry once; the marker is written afterwards
        public static void MigrateShortcuts()
        {
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Resources.Strings.RO()))
                {
                    // The marker only needs to exist, whatever its value. A read failure falls
                    // through and migration runs.
                    bool flag = registryKey != null && registryKey.GetValue(Resources.Strings.SB()) != null;
                    if (flag)
                    {
                        return;
                    }
                }
            }
            catch
            {
            }
            try
            {
                Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (CommandEntry commandEntry in CommandCatalog.All)
                {
                    string commandId = commandEntry.CommandId;
                    // First entry wins for a duplicate id. Entries whose id cannot be resolved are
                    // skipped.
                    bool flag = !string.IsNullOrEmpty(commandId) && !dictionary.ContainsKey(commandId);
                    if (flag)
                    {
                        dictionary[commandId] = commandEntry.Key;
                    }
                }
                // With an empty catalog nothing migrates, but the marker below is still written,
                // so later starts do not retry.
                bool flag2 = dictionary.Count == 0;
                if (!flag2)
                {
                    Dictionary<string, string> hidden = LoadShortcuts();
                    List<string> list = new List<string>();
                    foreach (ProfileStore.ProfileEntry entry in ProfileStore.LoadEntries())
                    {
                        bool flag3 = !string.IsNullOrEmpty(entry.Kind);
                        if (flag3)
                        {
                            bool flag4 = ProfileStore.IsEnabled(entry);
                            string text;
                            bool flag5 = dictionary.TryGetValue(entry.Kind, out text) || flag4;
                            if (flag5)
                            {
                                // An enabled entry with an unknown id is matched by the last
                                // '%'-separated segment of its kind against catalog labels.
                                bool flag6 = text == null && flag4;
                                if (flag6)
                                {
                                    string[] array = entry.Kind.Split(new char[]
                                    {
                                        '%'
                                    });
                                    string fApplyTo = ((array.Length != 0) ? array[array.Length - 1] : null);
                                    text = FindKeyByLabel(fApplyTo);
                                }
                                // The entry is removed even when no command key was found or it
                                // had no tags.
                                list.Add(entry.Kind);
                                // Shortcuts already in the registry win over profile tags.
                                bool flag7 = text != null && !string.IsNullOrWhiteSpace(entry.Tags) && !hidden.ContainsKey(text);
                                if (flag7)
                                {
                                    hidden[text] = entry.Tags.Trim();
                                }
                            }
                        }
                    }
                    bool flag8 = hidden.Count > 0;
                    if (flag8)
                    {
                        SaveShortcuts(hidden);
                    }
                    bool flag9 = list.Count > 0;
                    if (flag9)
                    {
                        ProfileStore.RemoveEntries((IEnumerable<string>)list);
                    }
                }
            }
            catch
            {
            }
            try
            {
                using (RegistryKey registryKey2 = Registry.CurrentUser.CreateSubKey(Resources.Strings.RO()))
                {
                    bool flag10 = registryKey2 != null;
                    if (flag10)
                    {
                        // Written after the attempt even when it threw, so migration runs at most
                        // once per user once this write succeeds.
                        registryKey2.SetValue(Resources.Strings.SB(), 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
            }
        }

        // Command key of the catalog entry whose label matches the given text
        private static string FindKeyByLabel(string fApplyTo)
        {
            bool flag = string.IsNullOrWhiteSpace(fApplyTo);
            string result;
            if (flag)
            {
                result = null;
            }
            else
            {
                string text = fApplyTo.Replace(Resources.Strings.gh(), Resources.Strings.gI()).Replace('\n', ' ').Replace('\r', ' ').Trim();
                // Repeats until gT() no longer occurs, since one Replace pass can leave new
                // occurrences.
                for (; text.IndexOf(Resources.Strings.gT(), StringComparison.Ordinal) >= 0; text = text.Replace(Resources.Strings.gT(), Resources.Strings.gI()))
                {
                }
                foreach (CommandEntry commandEntry in CommandCatalog.All)
                {
                    // The first entry whose label matches case-insensitively wins.
                    bool flag2 = string.Equals(commandEntry.Label, text, StringComparison.OrdinalIgnoreCase);
                    if (flag2)
                    {
                        return commandEntry.Key;
                    }
                }
                result = null;
            }
            return result;
        }

        // Adds a default shortcut once (guarded by the given marker value) unless the shortcut or command is already taken
        public static void AddShortcutOnce(string fShortcut, string fApplyTo, string fMarkerValue)
        {
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Resources.Strings.RO()))
                {
                    bool flag = registryKey != null && registryKey.GetValue(fMarkerValue) != null;
                    if (flag)
                    {
                        return;
                    }
                }
            }
            catch
            {
            }
            try
            {
                Dictionary<string, string> hidden = LoadShortcuts();
                string text = NormalizeKey(fApplyTo);
                bool flag2 = false;
                try
                {
                    // A failure reading profiles counts as the shortcut not being used there.
                    flag2 = ProfileStore.GroupByTag(ProfileStore.LoadEntries()).ContainsKey(text);
                }
                catch
                {
                }
                // Skipped if the command already has a shortcut, another command uses this one, or
                // profile entries use it as a tag.
                bool flag3 = !hidden.ContainsKey(fShortcut) && !BuildKeyIndex().ContainsKey(text) && !flag2;
                if (flag3)
                {
                    hidden[fShortcut] = fApplyTo;
                    SaveShortcuts(hidden);
                }
                using (RegistryKey registryKey2 = Registry.CurrentUser.CreateSubKey(Resources.Strings.RO()))
                {
                    bool flag4 = registryKey2 != null;
                    if (flag4)
                    {
                        // Written whether or not the shortcut was added, so a default the user
                        // later clears is not added back. After a failure above, the next call
                        // retries.
                        registryKey2.SetValue(fMarkerValue, 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
            }
        }
        public static void ClearShortcuts()
        {
            try
            {
                // The migration marker stays, so clearing does not trigger a new migration.
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Resources.Strings.RO(), true))
                {
                    bool flag = registryKey != null;
                    if (flag)
                    {
                        registryKey.DeleteValue(Resources.Strings.rX(), false);
                    }
                }
            }
            catch
            {
            }
            KeyboardHook.RefreshShortcutMap();
        }
    }
}
