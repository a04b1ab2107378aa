using System;
using System.Collections.Generic;
using QUANOVIO.SchedulePlus;
using DB = Autodesk.Revit.DB;


namespace App.Failures
{
    /// <summary>
    /// Resolves registered schedule keys for a whole slice of rows at once. Parameters are read straight
    /// off the element. The schedule key (bare/raw name or trailing TAG) is matched by the same rule as
    /// SchedulePlus.ParamKey.
    /// </summary>
    internal class ParameterCache
    {
        /// <summary>
        /// Counts registrations, not distinct keys: registering the same key twice adds two entries
        /// and raises Count by two.
        /// </summary>
        public int Count
        {
            get { return count; }
            private set
            {
                count = value;
            }
        }
        /// Register a schedule key (bare or the full raw export name) to resolve.
        public void Add(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;
            // Entries are grouped by bare name, case-insensitively, so a bare key and a tagged raw
            // key with the same name share one list and are checked against the same parameter.
            string text = ParamKey.Bare(key);
            List<CacheEntry> list;
            if (!entriesByName.TryGetValue(text, out list))
            {
                list = new List<CacheEntry>();
                entriesByName[text] = list;
            }
            List<CacheEntry> value = list;
            CacheEntry item = new CacheEntry();
            item.Key = key;
            item.Kind = ParamKey.KindOfKey(key);
            value.Add(item);
            Count++;
        }

        /// Resolve the registered columns for one element. Unmatched columns are simply absent.
        /// A column matches when the parameter's NAME is its bare name and it is either a built-in key
        /// or the parameter matches the full key through ParamKey.
        public System.Collections.Generic.Dictionary<string, DB.Parameter> MatchParameters(DB.Element element)
        {
            // Results are keyed by the registered key, ignoring case, so keys that differ only in
            // case share one slot.
            System.Collections.Generic.Dictionary<string, DB.Parameter> dictionary = new System.Collections.Generic.Dictionary<string, DB.Parameter>(System.StringComparer.OrdinalIgnoreCase);
            if (element == null || entriesByName.Count == 0)
                return dictionary;
            // An exception while enumerating ends the scan but keeps the matches found so far.
            try
            {
                foreach (DB.Parameter item in element.Parameters)
                {
                    string text = null;
                    // A parameter whose definition cannot be read is skipped instead of ending the
                    // scan.
                    try
                    {
                        text = item?.Definition?.Name;
                    }
                    catch { }
                    List<CacheEntry> value;
                    if (!string.IsNullOrEmpty(text) && entriesByName.TryGetValue(text, out value))
                    {
                        foreach (CacheEntry item2 in value)
                        {
                            // The first matching parameter wins, and a later parameter of the same
                            // name does not replace it. BuiltIn keys accept any parameter with
                            // that name without checking ParamKey.Matches.
                            if (!dictionary.ContainsKey(item2.Key)
                                && (item2.Kind == ParamKind.BuiltIn || ParamKey.Matches(item, item2.Key)))
                            {
                                dictionary[item2.Key] = item;
                            }
                        }
                        // Stops early once the result holds as many keys as were registered.
                        if (dictionary.Count >= Count)
                            break;
                    }
                }
            }
            catch { }
            // The fallback runs only when it is enabled and some registered key is still
            // unmatched.
            if (UseFallbackLookup && dictionary.Count < Count)
                AddFallbackMatches(element, dictionary);
            return dictionary;
        }

        /// <summary>
        /// Bare-name fallback. When exactly one user parameter on the element carries a registered bare
        /// name, it answers every still-unmatched key of that name that has a TAG suffix.
        /// </summary>
        private void AddFallbackMatches(DB.Element element, System.Collections.Generic.Dictionary<string, DB.Parameter> matches)
        {
            try
            {
                var dictionary = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DB.Parameter>>(System.StringComparer.OrdinalIgnoreCase);
                foreach (DB.Parameter item in element.Parameters)
                {
                    string text = null;
                    try
                    {
                        text = item?.Definition?.Name;
                    }
                    catch { }
                    // Only user parameters are counted. Built-in parameters never take part in the
                    // fallback.
                    if (!string.IsNullOrEmpty(text) && entriesByName.ContainsKey(text)
                        && ParamKey.KindOf(item) == ParamKind.User)
                    {
                        System.Collections.Generic.List<DB.Parameter> value;
                        if (!dictionary.TryGetValue(text, out value))
                            dictionary[text] = value = new System.Collections.Generic.List<DB.Parameter>();
                        value.Add(item);
                    }
                }
                foreach (System.Collections.Generic.KeyValuePair<string, List<CacheEntry>> item2 in entriesByName)
                {
                    System.Collections.Generic.List<DB.Parameter> value2;
                    // Two or more user parameters with the same name are ambiguous, so that name
                    // fills nothing.
                    if (dictionary.TryGetValue(item2.Key, out value2) && value2.Count == 1)
                    {
                        foreach (CacheEntry item3 in item2.Value)
                        {
                            // Keys that are already matched and keys without a TAG suffix are left
                            // untouched.
                            if (!matches.ContainsKey(item3.Key)
                                && ParamKey.TagOfKey(item3.Key) != null)
                            {
                                matches[item3.Key] = value2[0];
                            }
                        }
                    }
                }
            }
            catch { }
        }

        private int count;

        private readonly System.Collections.Generic.Dictionary<string, List<CacheEntry>> entriesByName = new System.Collections.Generic.Dictionary<string, List<CacheEntry>>(System.StringComparer.OrdinalIgnoreCase);
        public bool UseFallbackLookup;
        private class CacheEntry
        {
            public string Key;
            public ParamKind Kind;
        }

    }
}
