/*
 * Holds the ribbon commands that favorites and shortcuts can run, and turns each one into
 * something Revit can execute. CommandCatalog keeps one static, shared list that other code fills
 * with Clear and Add and reads through All, Find and ByPanel. Each CommandEntry works out its
 * Revit command id lazily. It asks CommandBridge first, then tries ids built from its tab, panel,
 * parent text and label variants against RevitCommandId.LookupCommandId. Run uses that id to post
 * the command, and falls back to CommandBridge.TryExecute when no id can be posted.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using RevitBridge;

namespace QUANOVIO.Favorites
{
    // Ribbon command known to the catalog
    public sealed class CommandEntry
    {
        public string Key;
        public string Tab;
        public string Panel;
        public string ParentText;
        public string ParentKey;
        public string RawText;
        public string Label;
        public RibbonItem Item;
        public System.Windows.Media.ImageSource Icon;
        public bool Paid;
        public bool IsGroup;

        // Cached Revit command id
        private string resolvedCommandId;
        /// <summary>
        /// Set only after a lookup succeeds. A failed resolution leaves it false, so each later
        /// read of CommandId runs every lookup again.
        /// </summary>
        private bool commandIdResolved;

        /// <summary>
        /// Resolution order is CommandBridge.ResolveText first, then the built ids. Every exception
        /// is swallowed, so the property returns null rather than throwing when nothing resolves.
        /// </summary>
        public string CommandId
        {
            get
            {
                if (commandIdResolved)
                {
                    return resolvedCommandId;
                }

                try
                {
                    string resolved = CommandBridge.ResolveText(Tab, Panel, RawText);
                    if (!string.IsNullOrEmpty(resolved))
                    {
                        resolvedCommandId = resolved;
                        commandIdResolved = true;
                        return resolvedCommandId;
                    }
                }
                catch
                {
                }

                // Falls back to the ids built from tab, panel, parent and label variants
                try
                {
                    foreach (string autodeskLabel in TextVariants(RawText))
                    {
                        if (ParentText == null)
                        {
                            // Without a parent, the candidate is the SD() prefix followed by tab,
                            // panel and label, joined by Sd(). TryCommandId keeps it only if Revit
                            // knows the id.
                            if (TryCommandId(Resources.Strings.SD() + Tab + Resources.Strings.Sd() + Panel + Resources.Strings.Sd() + autodeskLabel))
                            {
                                commandIdResolved = true;
                                return resolvedCommandId;
                            }
                        }
                        else
                        {
                            // With a parent, every parent variant is tried for each label variant.
                            // A multi-line label and a multi-line parent therefore give up to
                            // sixteen candidate ids, which are tried in order until one is found.
                            foreach (string parent in TextVariants(ParentText))
                            {
                                if (TryCommandId(Resources.Strings.SE() + Tab + Resources.Strings.Sd() + Panel + Resources.Strings.Sd() + parent + Resources.Strings.Sd() + autodeskLabel))
                                {
                                    commandIdResolved = true;
                                    return resolvedCommandId;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                return null;
            }
        }

        /// <summary>
        /// Reading CommandId here may run the full resolution, so the cheaper CommandBridge check
        /// goes first.
        /// </summary>
        public bool CanRun
        {
            get
            {
                try
                {
                    if (CommandBridge.HasValue(Tab, Panel, RawText))
                    {
                        return true;
                    }
                }
                catch
                {
                }
                return !string.IsNullOrEmpty(CommandId);
            }
        }

        /// <summary>
        /// Returns true once a command has been posted, or has been executed by the bridge.
        /// PostCommand only queues the command for Revit to run after the current call returns, so
        /// true does not mean the command has finished.
        /// </summary>
        public bool Run()
        {
            try
            {
                // The ribbon item is unhidden before running. A failure here does not stop the run
                // attempts below.
                App.Instance?.TempUnhide(Item);
            }
            catch
            {
            }
            try
            {
                UIApplication uiApp = App.UIApp;
                string commandId = CommandId;
                if (uiApp != null && !string.IsNullOrEmpty(commandId))
                {
                    RevitCommandId revitCommandId = RevitCommandId.LookupCommandId(commandId);
                    if (revitCommandId != null)
                    {
                        uiApp.PostCommand(revitCommandId);
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Reached when there is no UIApplication, no id, no matching RevitCommandId, or an
            // exception while posting.
            try
            {
                if (CommandBridge.TryExecute(Tab, Panel, RawText))
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
        private bool TryCommandId(string commandId)
        {
            try
            {
                // The candidate is stored in resolvedCommandId only when Revit returns an id for
                // it. The caller is the one that sets commandIdResolved.
                if (RevitCommandId.LookupCommandId(commandId) == null)
                {
                    return false;
                }
                resolvedCommandId = commandId;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // The text itself and, for multi-line text, its line-break variants
        private static IEnumerable<string> TextVariants(string text)
        {
            // Null text gives no variants, so CommandId tries no built ids for it. Single-line
            // text gives only itself.
            if (text == null)
            {
                yield break;
            }
            yield return text;
            if (text.IndexOf('\n') < 0)
            {
                yield break;
            }
            // For text containing a line feed, three more forms follow, each built by replacing
            // the gh() and aC() resource sequences. Multi-line text therefore yields four
            // candidates in all.
            yield return text.Replace(Resources.Strings.gh(), Resources.Strings.aC()).Replace(Resources.Strings.aC(), Resources.Strings.gh());
            yield return text.Replace(Resources.Strings.gh(), Resources.Strings.gI()).Replace(Resources.Strings.aC(), Resources.Strings.gI());
            yield return text.Replace(Resources.Strings.gh(), Resources.Strings.p()).Replace(Resources.Strings.aC(), Resources.Strings.p());
        }
    }

    // List of the catalog's command entries
    public static class CommandCatalog
    {
        /// <summary>
        /// Exposes the live list itself, so later Clear and Add calls show through to anyone
        /// holding this reference.
        /// </summary>
        public static IReadOnlyList<CommandEntry> All => entries;

        public static void Clear()
        {
            entries.Clear();
        }

        public static void Add(CommandEntry e)
        {
            // Entries without a key are dropped because Find could never return them. Duplicate
            // keys are still kept, and Find returns only the first of them.
            if (e != null && !string.IsNullOrEmpty(e.Key))
            {
                entries.Add(e);
            }
        }

        /// <summary>
        /// Linear, case-insensitive scan in insertion order. Null or empty keys return null without
        /// scanning.
        /// </summary>
        public static CommandEntry Find(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            foreach (CommandEntry commandEntry in entries)
            {
                if (string.Equals(commandEntry.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return commandEntry;
                }
            }
            return null;
        }

        // Consecutive entries of the same panel grouped together
        public static List<KeyValuePair<string, List<CommandEntry>>> ByPanel()
        {
            // Only the last group is compared, and the comparison is case-sensitive. Example:
            // panels A, A, B, A give three groups: A with two entries, B with one, then A again
            // with one.
            List<KeyValuePair<string, List<CommandEntry>>> groups = new List<KeyValuePair<string, List<CommandEntry>>>();
            foreach (CommandEntry commandEntry in entries)
            {
                if (groups.Count > 0 && groups[groups.Count - 1].Key == commandEntry.Panel)
                {
                    groups[groups.Count - 1].Value.Add(commandEntry);
                }
                else
                {
                    groups.Add(new KeyValuePair<string, List<CommandEntry>>(commandEntry.Panel, new List<CommandEntry>
                    {
                        commandEntry
                    }));
                }
            }
            return groups;
        }

        private static readonly List<CommandEntry> entries = new List<CommandEntry>();
    }
}
