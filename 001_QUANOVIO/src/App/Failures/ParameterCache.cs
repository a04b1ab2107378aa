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
            string bare = ParamKey.Bare(key);
            List<CacheEntry> list;
            if (!entriesByName.TryGetValue(bare, out list))
            {
                list = new List<CacheEntry>();
                entriesByName[bare] = list;
            }
            CacheEntry entry = new CacheEntry();
            entry.Key = key;
            entry.Kind = ParamKey.KindOfKey(key);
            list.Add(entry);
            Count++;
        }

        /// Resolve the registered columns for one element. Unmatched columns are simply absent.
        /// A column matches when the parameter's NAME is its bare name and it is either a built-in key
        /// or the parameter matches the full key through ParamKey.
        public System.Collections.Generic.Dictionary<string, DB.Parameter> MatchParameters(DB.Element element)
        {
            // Results are keyed by the registered key, ignoring case, so keys that differ only in
            // case share one slot.
            System.Collections.Generic.Dictionary<string, DB.Parameter> matches = new System.Collections.Generic.Dictionary<string, DB.Parameter>(System.StringComparer.OrdinalIgnoreCase);
            if (element == null || entriesByName.Count == 0)
                return matches;
            // An exception while enumerating ends the scan but keeps the matches found so far.
            try
            {
                foreach (DB.Parameter parameter in element.Parameters)
                {
                    string name = null;
                    // A parameter whose definition cannot be read is skipped instead of ending the
                    // scan.
                    try
                    {
                        name = parameter?.Definition?.Name;
                    }
                    catch { }
                    List<CacheEntry> entries;
                    if (!string.IsNullOrEmpty(name) && entriesByName.TryGetValue(name, out entries))
                    {
                        foreach (CacheEntry entry in entries)
                        {
                            // The first matching parameter wins, and a later parameter of the same
                            // name does not replace it. BuiltIn keys accept any parameter with
                            // that name without checking ParamKey.Matches.
                            if (!matches.ContainsKey(entry.Key)
                                && (entry.Kind == ParamKind.BuiltIn || ParamKey.Matches(parameter, entry.Key)))
                            {
                                matches[entry.Key] = parameter;
                            }
                        }
                        // Stops early once the result holds as many keys as were registered.
                        if (matches.Count >= Count)
                            break;
                    }
                }
            }
            catch { }
            // The fallback runs only when it is enabled and some registered key is still
            // unmatched.
            if (UseFallbackLookup && matches.Count < Count)
                AddFallbackMatches(element, matches);
            return matches;
        }

        /// <summary>
        /// Bare-name fallback. When exactly one user parameter on the element carries a registered bare
        /// name, it answers every still-unmatched key of that name that has a TAG suffix.
        /// </summary>
        private void AddFallbackMatches(DB.Element element, System.Collections.Generic.Dictionary<string, DB.Parameter> matches)
        {
            try
            {
                var userParametersByName = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DB.Parameter>>(System.StringComparer.OrdinalIgnoreCase);
                foreach (DB.Parameter parameter in element.Parameters)
                {
                    string name = null;
                    try
                    {
                        name = parameter?.Definition?.Name;
                    }
                    catch { }
                    // Only user parameters are counted. Built-in parameters never take part in the
                    // fallback.
                    if (!string.IsNullOrEmpty(name) && entriesByName.ContainsKey(name)
                        && ParamKey.KindOf(parameter) == ParamKind.User)
                    {
                        System.Collections.Generic.List<DB.Parameter> sameName;
                        if (!userParametersByName.TryGetValue(name, out sameName))
                            userParametersByName[name] = sameName = new System.Collections.Generic.List<DB.Parameter>();
                        sameName.Add(parameter);
                    }
                }
                foreach (System.Collections.Generic.KeyValuePair<string, List<CacheEntry>> registered in entriesByName)
                {
                    System.Collections.Generic.List<DB.Parameter> candidates;
                    // Two or more user parameters with the same name are ambiguous, so that name
                    // fills nothing.
                    if (userParametersByName.TryGetValue(registered.Key, out candidates) && candidates.Count == 1)
                    {
                        foreach (CacheEntry entry in registered.Value)
                        {
                            // Keys that are already matched and keys without a TAG suffix are left
                            // untouched.
                            if (!matches.ContainsKey(entry.Key)
                                && ParamKey.TagOfKey(entry.Key) != null)
                            {
                                matches[entry.Key] = candidates[0];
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
