/*
 * Keeps three user preferences as values under one current-user registry key, and each access
 * opens and disposes its own handle, so calls can come in any order. The flag is stored as an
 * integer 1 or 0, the size as an invariant-culture string, and the list as one newline-joined
 * string. Each getter falls back to a default (false, 12, or an empty list) when the key or value
 * is missing, has the wrong type or shape, or the registry throws. Each setter creates the key if
 * needed and silently ignores failures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using Strings = Resources.Strings;

namespace App.Failures
{
    static class RegistrySettings
    {
        /// <summary>Whether the hover-tag export is enabled.</summary>
        public static bool On
        {
            get
            {
                try
                {
                    // OpenSubKey returns null when the key does not exist yet; the
                    // null-conditional then leaves v null, which reads as false.
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Strings.RO()))
                    {
                        object v = k?.GetValue(Strings.att());
                        // Only a boxed int equal to 1 counts as on, so a value stored as the
                        // string "1" reads as false.
                        return (v is int && (int)v == 1);
                    }
                }
                catch { return false; }
            }
            set
            {
                try
                {
                    // CreateSubKey opens the key or creates it, so the first write works on a
                    // machine that has never stored the setting.
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Strings.RO()))
                    {
                        k?.SetValue(Strings.att(), value ? 1 : 0);
                    }
                }
                catch { }
            }
        }

        /// <summary>Hover-tag text size, accepted between 8 and 30. Default 12.</summary>
        public static double FontSize
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Strings.RO()))
                    {
                        string s = k?.GetValue(Strings.atU()) as string;
                        double v;
                        // Parsing with the invariant culture makes "12.5" read the same whatever
                        // the user's locale is. An unparsable value, or one outside 8–30 such as
                        // 40, falls through to the default 12.
                        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) &&
                            v >= 8 && v <= 30)
                            return v;
                    }
                }
                catch { }
                return 12;
            }
            set
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Strings.RO()))
                    {
                        // The setter does not clamp: writing 40 stores "40", and the getter then
                        // returns 12.
                        k?.SetValue(Strings.atU(), value.ToString(CultureInfo.InvariantCulture));
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Parameters to export into the hover tags.
        /// Read back non-empty and distinct, order preserved.
        /// </summary>
        public static List<string> Params
        {
            get
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Strings.RO()))
                    {
                        string s = k?.GetValue(Strings.atu()) as string;
                        if (string.IsNullOrEmpty(s)) return new List<string>();
                        // Empty segments are dropped and duplicates are removed case-sensitively
                        // while keeping the first occurrence, e.g. "A\n\nB\nA" reads as [A, B].
                        return s.Split('\n').Where(x => x.Length > 0).Distinct().ToList();
                    }
                }
                catch { return new List<string>(); }
            }
            set
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Strings.RO()))
                    {
                        // A null list is written as an empty string, which the getter reads back
                        // as an empty list.
                        k?.SetValue(Strings.atu(), string.Join("\n", value ?? new List<string>()));
                    }
                }
                catch { }
            }
        }
    }
}
