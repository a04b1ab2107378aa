/*
 * Persists a set of favourite keys and a favourite mode under the current user's Software\QUANOVIO
 * registry key. Keys are loaded once and then served from a cache; Save replaces the cache before
 * writing, and Reset drops the cache and deletes both values. Mode refines the stored RawMode by
 * falling back to Off when no favourite exists.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using QUANOVIO.Shared;

namespace QUANOVIO.Favorites
{
    public static class FavoriteStore
    {
        const string RegPath = "Software\\QUANOVIO";
        const string RegValue = "Favorites";
        const string RegMode = "FavoriteMode";

        /// <summary>
        /// Null means not loaded. Keys fills it; Save replaces it; Reset clears it.
        /// </summary>
        static HashSet<string> _cache;

        public static HashSet<string> Keys
        {
            get
            {
                // The cached set itself is returned, so a caller that changes it changes what
                // IsFavorite sees.
                if (_cache != null) return _cache;

                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using var rk = Registry.CurrentUser.OpenSubKey(RegPath);
                    string raw = rk?.GetValue(RegValue) as string;
                    if (!string.IsNullOrEmpty(raw))
                    {
                        // Entries are trimmed and blank ones dropped, and the set ignores case.
                        // For example, " a;B; ;b" becomes {a, B}, and IsFavorite("b") is true.
                        foreach (var k in raw.Split(';'))
                            if (!string.IsNullOrWhiteSpace(k)) set.Add(k.Trim());
                    }
                }
                catch { }

                _cache = set;
                return _cache;
            }
        }

        public static bool IsFavorite(string key) => !string.IsNullOrEmpty(key) && Keys.Contains(key);

        public static void Save(IEnumerable<string> keys)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (keys != null)
                foreach (var k in keys)
                    if (!string.IsNullOrWhiteSpace(k)) set.Add(k.Trim());

            // The cache is updated before the registry write, so the in-memory set is used even if
            // the write fails.
            _cache = set;

            try
            {
                using var rk = Registry.CurrentUser.CreateSubKey(RegPath);
                if (rk == null) return;
                rk.SetValue(RegValue, string.Join(Resources.Strings.ListSeparator(), new List<string>(set).ToArray()));
            }
            catch { }
        }

        /// <summary>A stored mode other than Off or Remote falls back to Off while no
        /// favourite is stored.</summary>
        public static FavoriteMode Mode
        {
            get
            {
                FavoriteMode raw = RawMode;
                // Example: a stored 2 with no favourites gives Off, while a stored Remote is
                // returned even with no favourites.
                if (raw != FavoriteMode.Off && raw != FavoriteMode.Remote && Keys.Count == 0) return FavoriteMode.Off;
                return raw;
            }
        }

        /// <summary>The mode as stored in the registry, without regard to the stored favourites.</summary>
        public static FavoriteMode RawMode
        {
            get
            {
                try
                {
                    using var rk = Registry.CurrentUser.OpenSubKey(RegPath);
                    var raw = rk?.GetValue(RegMode);
                    // A missing value, a non-integer value, or an integer outside 0 to 3 all read
                    // as Off.
                    if (raw is int i && i >= 0 && i <= 3) return (FavoriteMode)i;
                }
                catch { }
                return FavoriteMode.Off;
            }
        }

        public static void SetMode(FavoriteMode mode)
        {
            try
            {
                using var rk = Registry.CurrentUser.CreateSubKey(RegPath);
                if (rk != null) rk.SetValue(RegMode, (int)mode, RegistryValueKind.DWord);
            }
            catch { }
        }

        public static void Reset()
        {
            // With the cache cleared and the value deleted, the next read of Keys yields an empty
            // set.
            _cache = null;
            try
            {
                using var rk = Registry.CurrentUser.OpenSubKey(RegPath, true);
                rk?.DeleteValue(RegValue, false);
                rk?.DeleteValue(RegMode, false);
            }
            catch { }
        }
    }
}
