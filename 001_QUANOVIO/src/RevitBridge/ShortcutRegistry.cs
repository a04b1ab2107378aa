/*
 * Stores each command's shortcut keys per user in the registry and derives from them the lookup
 * table KeyboardHook uses. LoadShortcuts and SaveShortcuts read and write the single stored value,
 * and every save or clear refreshes the hook's map at once. BuildKeyIndex turns each command's
 * shortcut text into keys through NormalizeKey, which writes chords in the same form
 * ProcessKeyDown builds. MigrateShortcuts and AddShortcutOnce are each guarded by a marker value,
 * and both add a shortcut only for a command that has none yet.
 */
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
        private const string RegistryPath = @"Software\QUANOVIO";
        private const string ShortcutsValue = "Shortcuts";
        /// <summary>
        /// Used both to join pairs and to split them back. LoadShortcuts also drops empty pieces
        /// between separators.
        /// </summary>
        private const char PairSeparator = ';';
        private const char KeySeparator = '\t';

        // Marker of the one-time shortcut migration
        private const string MigratedMarker = "ShortcutsMigrated";

        // Command key -> shortcut text
        public static Dictionary<string, string> LoadShortcuts()
        {
            Dictionary<string, string> shortcuts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Opened read-only. A missing key or value gives an empty dictionary.
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Resources.Strings.RO()))
                {
                    string stored = ((registryKey != null) ? (registryKey.GetValue(Resources.Strings.rX()) as string) : null);
                    if (string.IsNullOrEmpty(stored))
                    {
                        return shortcuts;
                    }
                    string[] pairs = stored.Split(new char[]
                    {
                        PairSeparator
                    }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string pair in pairs)
                    {
                        string[] fields = pair.Split(new char[]
                        {
                            KeySeparator
                        });
                        // Pairs with a blank key or shortcut are skipped, and fields after the
                        // second are ignored. A later pair with the same key, compared
                        // case-insensitively, replaces an earlier one.
                        if (fields.Length >= 2 && !string.IsNullOrWhiteSpace(fields[0]) && !string.IsNullOrWhiteSpace(fields[1]))
                        {
                            shortcuts[fields[0].Trim()] = fields[1].Trim();
                        }
                    }
                }
            }
            catch
            {
            }
            // If reading or parsing threw, this returns whatever pairs were added before the
            // failure.
            return shortcuts;
        }
        /// <summary>
        /// A null or all-blank dictionary writes an empty value, which removes every shortcut. Keys
        /// and shortcuts are trimmed before they are joined.
        /// </summary>
        public static void SaveShortcuts(Dictionary<string, string> shortcuts)
        {
            string stored = string.Empty;
            if (shortcuts != null)
            {
                foreach (KeyValuePair<string, string> keyValuePair in shortcuts)
                {
                    if (!string.IsNullOrWhiteSpace(keyValuePair.Key) && !string.IsNullOrWhiteSpace(keyValuePair.Value))
                    {
                        if (stored.Length > 0)
                        {
                            stored += PairSeparator;
                        }
                        stored = stored + keyValuePair.Key.Trim() + KeySeparator + keyValuePair.Value.Trim();
                    }
                }
            }
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Resources.Strings.RO()))
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue(Resources.Strings.rX(), stored);
                    }
                }
            }
            catch
            {
            }
            // Runs even if the registry write failed, so the hook map always reflects what can be
            // read back.
            KeyboardHook.RefreshShortcutMap();
        }

        // Normalized shortcut -> command key ('#' separates several shortcuts of one command)
        public static Dictionary<string, string> BuildKeyIndex()
        {
            Dictionary<string, string> index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> keyValuePair in LoadShortcuts())
            {
                // One stored value can hold several shortcuts for a command. A value with two
                // '#'-separated parts yields two index entries pointing to the same command key.
                string[] parts = keyValuePair.Value.Split(new char[]
                {
                    '#'
                });
                for (int i = 0; i < parts.Length; i++)
                {
                    string key = NormalizeKey(parts[i]);
                    if (key.Length != 0)
                    {
                        // When two commands claim the same normalized shortcut, the one enumerated
                        // first keeps it, and later claims are dropped.
                        if (!index.ContainsKey(key))
                        {
                            index[key] = keyValuePair.Key;
                        }
                    }
                }
            }
            return index;
        }
        public static string NormalizeKey(string key)
        {
            string result;
            if (string.IsNullOrWhiteSpace(key))
            {
                result = Resources.Strings.p();
            }
            else
            {
                // Every shortcut is trimmed, stripped of the gI() sequence and upper-cased before
                // any other handling.
                string normalized = key.Trim().Replace(Resources.Strings.gI(), Resources.Strings.p()).ToUpperInvariant();
                // Without '+', the text is an unmodified key sequence and is kept as it is.
                if (normalized.IndexOf('+') < 0)
                {
                    result = normalized;
                }
                else
                {
                    bool ctrl = false;
                    bool shift = false;
                    bool alt = false;
                    string part = Resources.Strings.p();
                    string[] tokens = normalized.Split(new char[]
                    {
                        '+'
                    });
                    foreach (string token in tokens)
                    {
                        if (token.Length != 0)
                        {
                            // Modifiers are recognised from fixed resource tokens in any position.
                            // Empty tokens from a doubled '+' are skipped, and when several
                            // non-modifier tokens appear, the last one is kept.
                            if (token == Resources.Strings.rx() || token == Resources.Strings.rY())
                            {
                                ctrl = true;
                            }
                            else
                            {
                                if (token == Resources.Strings.ry())
                                {
                                    shift = true;
                                }
                                else
                                {
                                    if (token == Resources.Strings.rZ())
                                    {
                                        alt = true;
                                    }
                                    else
                                    {
                                        part = token;
                                    }
                                }
                            }
                        }
                    }
                    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                    // Rebuilt in the order Ctrl, Shift, Alt, key, using the prefixes
                    // ProcessKeyDown uses, so modifiers written in any order give one key.
                    if (ctrl)
                    {
                        stringBuilder.Append(Resources.Strings.rz());
                    }
                    if (shift)
                    {
                        stringBuilder.Append(Resources.Strings.SA());
                    }
                    if (alt)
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
                    // Once the marker exists, the migration never runs again.
                    if (registryKey != null && registryKey.GetValue(Resources.Strings.SB()) != null)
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
                // Maps each resolved Revit command id to the first catalog key that has it.
                // Reading CommandId may run the full id resolution for each entry.
                Dictionary<string, string> commandKeysById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (CommandEntry commandEntry in CommandCatalog.All)
                {
                    string commandId = commandEntry.CommandId;
                    if (!string.IsNullOrEmpty(commandId) && !commandKeysById.ContainsKey(commandId))
                    {
                        commandKeysById[commandId] = commandEntry.Key;
                    }
                }
                // With no resolved ids nothing is migrated, yet the marker below is still written.
                if (commandKeysById.Count != 0)
                {
                    Dictionary<string, string> shortcuts = LoadShortcuts();
                    List<string> migratedKinds = new List<string>();
                    foreach (ProfileStore.ProfileEntry entry in ProfileStore.LoadEntries())
                    {
                        if (!string.IsNullOrEmpty(entry.Kind))
                        {
                            bool enabled = ProfileStore.IsEnabled(entry);
                            string commandKey;
                            // An entry is migrated when its Kind is a known command id or when it
                            // is enabled. Disabled entries of unknown kind stay in the profile,
                            // where RefreshShortcutMap uses their tags as exclusions.
                            if (commandKeysById.TryGetValue(entry.Kind, out commandKey) || enabled)
                            {
                                if (commandKey == null && enabled)
                                {
                                    string[] segments = entry.Kind.Split(new char[]
                                    {
                                        '%'
                                    });
                                    // For an enabled entry of unknown kind, the text after the
                                    // last '%' is taken as a label and matched against catalog
                                    // labels.
                                    string label = ((segments.Length != 0) ? segments[segments.Length - 1] : null);
                                    commandKey = FindKeyByLabel(label);
                                }
                                // The kind is marked for removal from the profile even when no
                                // catalog key was found for it.
                                migratedKinds.Add(entry.Kind);
                                // A shortcut already in the registry for the command wins over the
                                // profile's tags.
                                if (commandKey != null && !string.IsNullOrWhiteSpace(entry.Tags) && !shortcuts.ContainsKey(commandKey))
                                {
                                    shortcuts[commandKey] = entry.Tags.Trim();
                                }
                            }
                        }
                    }
                    if (shortcuts.Count > 0)
                    {
                        SaveShortcuts(shortcuts);
                    }
                    if (migratedKinds.Count > 0)
                    {
                        ProfileStore.RemoveEntries(migratedKinds);
                    }
                }
            }
            catch
            {
            }
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Resources.Strings.RO()))
                {
                    if (registryKey != null)
                    {
                        // Written after the migration attempt, whatever its outcome.
                        registryKey.SetValue(Resources.Strings.SB(), 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
            }
        }

        // Command key of the catalog entry whose label matches the given text
        private static string FindKeyByLabel(string label)
        {
            string result;
            if (string.IsNullOrWhiteSpace(label))
            {
                result = null;
            }
            else
            {
                // Brings the label to single-line form: gh() sequences become gI(), remaining line
                // breaks become spaces, and the loop then replaces gT() with gI() until none is
                // left.
                string normalized = label.Replace(Resources.Strings.gh(), Resources.Strings.gI()).Replace('\n', ' ').Replace('\r', ' ').Trim();
                for (; normalized.IndexOf(Resources.Strings.gT(), StringComparison.Ordinal) >= 0; normalized = normalized.Replace(Resources.Strings.gT(), Resources.Strings.gI()))
                {
                }
                foreach (CommandEntry commandEntry in CommandCatalog.All)
                {
                    // The first catalog entry with a case-insensitively equal label wins.
                    if (string.Equals(commandEntry.Label, normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        return commandEntry.Key;
                    }
                }
                result = null;
            }
            return result;
        }

        // Adds a default shortcut once (guarded by the given marker value) unless the shortcut or command is already taken
        public static void AddShortcutOnce(string commandKey, string shortcut, string markerValue)
        {
            try
            {
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Resources.Strings.RO()))
                {
                    // A present marker means the default was already handled, so a shortcut the
                    // user later removed is not added back.
                    if (registryKey != null && registryKey.GetValue(markerValue) != null)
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
                Dictionary<string, string> shortcuts = LoadShortcuts();
                string normalizedShortcut = NormalizeKey(shortcut);
                bool usedByProfile = false;
                try
                {
                    // A profile tag equal to the normalized shortcut also blocks the default. A
                    // failure reading the profile counts as no conflict.
                    usedByProfile = ProfileStore.GroupByTag(ProfileStore.LoadEntries()).ContainsKey(normalizedShortcut);
                }
                catch
                {
                }
                // Added only when the command has no shortcut yet and no other command or profile
                // entry already holds the normalized shortcut.
                if (!shortcuts.ContainsKey(commandKey) && !BuildKeyIndex().ContainsKey(normalizedShortcut) && !usedByProfile)
                {
                    shortcuts[commandKey] = shortcut;
                    SaveShortcuts(shortcuts);
                }
                // The marker is written whether or not the default was added. If anything above
                // throws, no marker is written and the next call tries again.
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Resources.Strings.RO()))
                {
                    if (registryKey != null)
                    {
                        registryKey.SetValue(markerValue, 1, RegistryValueKind.DWord);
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
                // Opened writable, and DeleteValue with false does not throw when the value is
                // absent. Marker values stay in place, so AddShortcutOnce does not re-add cleared
                // defaults.
                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Resources.Strings.RO(), true))
                {
                    if (registryKey != null)
                    {
                        registryKey.DeleteValue(Resources.Strings.rX(), false);
                    }
                }
            }
            catch
            {
            }
            // After a successful delete the refreshed map is empty, so ProcessKeyDown ignores keys
            // until shortcuts are saved again.
            KeyboardHook.RefreshShortcutMap();
        }
    }
}
