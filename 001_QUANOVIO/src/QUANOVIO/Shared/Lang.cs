using Microsoft.Win32;

namespace QUANOVIO.Shared
{
    /// <summary>Per-user add-in language preference. Read with Lang.Current.</summary>
    public static class Lang
    {
        public enum Language { Korean, English }

        public static Language Current { get; private set; }

        static Language defaults;

        const string Reg = "Software\\QUANOVIO";
        const string Key = "Lang";

        public static void Initialize(bool revitIsKorean)
        {
            // The Revit language is kept as the fallback for a missing or unrecognised saved
            // value, and ResetSaved returns to it.
            defaults = revitIsKorean ? Language.Korean : Language.English;
            try
            {
                var k = Registry.CurrentUser.OpenSubKey(Reg);
                string s = k != null ? k.GetValue(Key) as string : null;
                if (k != null) k.Close();
                // Only these two stored strings are recognised. Anything else, or a registry
                // error, falls through to the default.
                if (s == Fx.S1) { Current = Language.English; return; }
                if (s == Fx.S2) { Current = Language.Korean; return; }
            }
            catch { }
            Current = defaults;
        }

        /// <summary>Store the choice in HKCU for every assembly, then make it
        /// the current one for this process.</summary>
        public static void Save(Language lang)
        {
            // Current is set before the write, so this session uses the choice even if the
            // registry write fails.
            Current = lang;
            try
            {
                var k = Registry.CurrentUser.CreateSubKey(Reg);
                if (k != null)
                {
                    k.SetValue(Key, lang == Language.English ? Fx.S1 : Fx.S2);
                    k.Close();
                }
            }
            catch { }
        }

        // The language in the registry, NOT the one cached this session.
        // A command populates its strings when it RUNS, which is after every
        // button is already BUILT - so changing the setting and re-initialising
        // leaves the buttons on the old language until a restart. Comparing the
        // saved value with the ribbon tells when a rebuild is due.
        public static Language Saved()
        {
            try
            {
                var k = Registry.CurrentUser.OpenSubKey(Reg);
                string s = k != null ? k.GetValue(Key) as string : null;
                if (k != null) k.Close();
                if (s == Fx.S1) return Language.English;
                if (s == Fx.S2) return Language.Korean;
            }
            catch { }
            // When no value is saved, the running language counts as saved, so no rebuild is
            // signalled.
            return Current;
        }

        /// <summary>No saved preference - follow Revit again.</summary>
        public static void ResetSaved()
        {
            try
            {
                var k = Registry.CurrentUser.OpenSubKey(Reg, true);
                // throwOnMissing is false, so resetting when nothing is saved is a no-op.
                if (k != null) { k.DeleteValue(Key, false); k.Close(); }
            }
            catch { }
            Current = defaults;
        }

        /// <summary>Returns the English string when the current language is
        /// English, otherwise Korean.</summary>
        public static string T(string ko, string en)
        {
            // Any language other than English gets the Korean text.
            return Current == Language.English ? en : ko;
        }
    }
}
