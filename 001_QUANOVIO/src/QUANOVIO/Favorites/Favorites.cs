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
        private bool commandIdResolved;

        public string CommandId
        {
            get
            {
                // Only a successful resolution is cached. A failed one is retried on every access.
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
                    // Tries each label variant. Entries without a parent use the three-part id,
                    // and entries with one pair each label variant with each parent variant.
                    foreach (string autodeskLabel in TextVariants(RawText))
                    {
                        bool flag = ParentText == null;
                        if (flag)
                        {
                            bool flag2 = TryCommandId(Resources.Strings.SD() + Tab + Resources.Strings.Sd() + Panel + Resources.Strings.Sd() + autodeskLabel);
                            if (flag2)
                            {
                                commandIdResolved = true;
                                return resolvedCommandId;
                            }
                        }
                        else
                        {
                            foreach (string parent in TextVariants(ParentText))
                            {
                                bool flag3 = TryCommandId(Resources.Strings.SE() + Tab + Resources.Strings.Sd() + Panel + Resources.Strings.Sd() + parent + Resources.Strings.Sd() + autodeskLabel);
                                if (flag3)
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
                // Can trigger command id resolution.
                return !string.IsNullOrEmpty(CommandId);
            }
        }

        public bool Run()
        {
            try
            {
                // Unhidden before posting. A failure is ignored and does not stop the run.
                App.Instance?.TempUnhide(Item);
            }
            catch
            {
            }
            try
            {
                UIApplication uaIApp = App.UIApp;
                string flab = CommandId;
                bool flag = uaIApp != null && !string.IsNullOrEmpty(flab);
                if (flag)
                {
                    RevitCommandId revitCommandId = RevitCommandId.LookupCommandId(flab);
                    bool flag2 = revitCommandId != null;
                    if (flag2)
                    {
                        // Returns true once the command is posted, not when it has finished. Revit
                        // runs posted commands after the API call returns.
                        uaIApp.PostCommand(revitCommandId);
                        return true;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Fallback when there is no id, the lookup gave nothing, or posting threw.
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
        private bool TryCommandId(string fid)
        {
            try
            {
                bool flag = RevitCommandId.LookupCommandId(fid) == null;
                if (flag)
                {
                    return false;
                }
                // The getter relies on this field being set here on success.
                resolvedCommandId = fid;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // The text itself and, for multi-line text, its line-break variants
        private static IEnumerable<string> TextVariants(string postProcessStr)
        {
            bool flag = postProcessStr == null;
            if (flag)
            {
                yield break;
            }
            string PostProcessStr2 = postProcessStr;
            // The text unchanged comes first, so the exact label is tried before any variant.
            // Single-line text yields nothing else.
            yield return PostProcessStr2;
            bool flag2 = postProcessStr.IndexOf('\n') < 0;
            if (flag2)
            {
                yield break;
            }
            PostProcessStr2 = postProcessStr.Replace(Resources.Strings.gh(), Resources.Strings.aC()).Replace(Resources.Strings.aC(), Resources.Strings.gh());
            yield return PostProcessStr2;
            PostProcessStr2 = postProcessStr.Replace(Resources.Strings.gh(), Resources.Strings.gI()).Replace(Resources.Strings.aC(), Resources.Strings.gI());
            yield return PostProcessStr2;
            PostProcessStr2 = postProcessStr.Replace(Resources.Strings.gh(), Resources.Strings.p()).Replace(Resources.Strings.aC(), Resources.Strings.p());
            yield return PostProcessStr2;
        }
    }

    // List of the catalog's command entries
    public static class CommandCatalog
    {
        /// <summary>
        /// This is the live list, not a copy. Add or Clear during a foreach over All throws
        /// InvalidOperationException.
        /// </summary>
        public static IReadOnlyList<CommandEntry> All => A;

        public static void Clear()
        {
            A.Clear();
        }

        public static void Add(CommandEntry e)
        {
            // Entries without a key are dropped. Duplicate keys are not checked, and Find returns
            // the first.
            bool flag = e == null || string.IsNullOrEmpty(e.Key);
            if (!flag)
            {
                A.Add(e);
            }
        }

        public static CommandEntry Find(string key)
        {
            bool flag = string.IsNullOrEmpty(key);
            CommandEntry result;
            if (flag)
            {
                result = null;
            }
            else
            {
                foreach (CommandEntry commandEntry in A)
                {
                    bool flag2 = string.Equals(commandEntry.Key, key, StringComparison.OrdinalIgnoreCase);
                    if (flag2)
                    {
                        return commandEntry;
                    }
                }
                result = null;
            }
            return result;
        }

        // Consecutive entries of the same panel grouped together
        public static List<KeyValuePair<string, List<CommandEntry>>> ByPanel()
        {
            List<KeyValuePair<string, List<CommandEntry>>> Dict = new List<KeyValuePair<string, List<CommandEntry>>>();
            foreach (CommandEntry commandEntry in A)
            {
                // Only adjacent entries merge, compared case-sensitively. A panel appearing again
                // later starts a second group.
                bool flag = Dict.Count > 0 && Dict[Dict.Count - 1].Key == commandEntry.Panel;
                if (flag)
                {
                    Dict[Dict.Count - 1].Value.Add(commandEntry);
                }
                else
                {
                    Dict.Add(new KeyValuePair<string, List<CommandEntry>>(commandEntry.Panel, new List<CommandEntry>
                    {
                        commandEntry
                    }));
                }
            }
            return Dict;
        }

        private static readonly List<CommandEntry> A = new List<CommandEntry>();
    }
}
