/*
 * Keeps a light-or-dark choice for each window type in a dictionary mirrored to HKCU, plus a
 * last-used default. Initialize loads the registry values once. ForWindow reads a window's choice
 * and falls back to the default when there is none. ToggleWindow flips the choice, saves both the
 * window's value and the default, and copies the matching column of the shared brush table into
 * that window's resources as frozen brushes. SetToggle only labels a button and changes no state.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// Light or dark theme of the add-in's windows. Each window (by its type, or by a name for
    /// windows built in code) keeps its own choice; IsDark is the last choice made, which windows
    /// without a toggle follow. The choices are kept per user in HKCU.
    /// </summary>
    public static class ThemeManager
    {
        // Light palette.
        public const string WinBg = "#F3F4F6";
        public const string PanelBg = "#FFFFFF";
        public const string Border = "#D1D5DB";
        public const string InputBg = "#FFFFFF";
        public const string Text = "#1F2937";
        public const string TextMuted = "#6B7280";
        public const string PrimaryBg = "#2563EB";
        public const string SelBg = "#DBEAFE";

        /// <summary>
        /// The Light and Dark sets name the same roles, and Palette builds its two themes from
        /// them.
        /// </summary>
        public const string LightBg = "#F5F5F5";
        public const string LightBgSecondary = "#FFFFFF";
        public const string LightBgTertiary = "#EBEBEB";
        public const string LightBgHover = "#E0E0E0";
        public const string LightBorderPrimary = "#CCCCCC";
        public const string LightBorderSecondary = "#E0E0E0";
        public const string LightTextPrimary = "#1E1E1E";
        public const string LightTextSecondary = "#666666";
        public const string LightAccentSuccess = "#2E7D32";
        public const string LightAccentPrimary = "#1565C0";

        public const string DarkBg = "#1E1E1E";
        public const string DarkBgSecondary = "#252526";
        public const string DarkBgTertiary = "#2D2D30";
        public const string DarkBgHover = "#3E3E42";
        public const string DarkBorderPrimary = "#3F3F46";
        public const string DarkBorderSecondary = "#333337";
        public const string DarkTextPrimary = "#F1F1F1";
        public const string DarkTextSecondary = "#9DA5B4";
        public const string DarkAccentSuccess = "#4CAF50";
        public const string DarkAccentPrimary = "#3794FF";

        // Resource keys of the shared brushes that ToggleWindow puts in a window's resources.
        public const string KeyAccent = "ThemeAccent";
        public const string KeyAccentHover = "ThemeAccentHover";
        public const string KeyAccentPressed = "ThemeAccentPressed";
        public const string KeyAccentFg = "ThemeAccentFg";
        public const string KeyAccentSoft = "ThemeAccentSoft";
        public const string KeyGridHover = "ThemeGridHover";
        public const string KeyGridSelected = "ThemeGridSelected";
        public const string KeyGridSelectedHover = "ThemeGridSelectedHover";
        public const string KeyTextPrimary = "ThemeTextPrimary";
        public const string KeyTextMuted = "ThemeTextMuted";
        public const string KeyTextSubtle = "ThemeTextSubtle";
        public const string KeyBorder = "ThemeBorder";
        public const string KeySuccess = "ThemeSuccess";
        public const string KeySuccessHover = "ThemeSuccessHover";
        public const string KeyArchWall = "ThemeArchWall";
        public const string KeyArchWallHover = "ThemeArchWallHover";
        public const string KeyRefWall = "ThemeRefWall";
        public const string KeyRefWallHover = "ThemeRefWallHover";
        public const string KeyWarmText = "ThemeWarmText";
        public const string KeyWarmTextHover = "ThemeWarmTextHover";

        // Key, light colour, dark colour.
        static readonly string[,] SharedBrushes =
        {
            { KeyAccent, "#1565C0", "#3794FF" }, { KeyAccentHover, "#1976D2", "#5AA9FF" },
            { KeyAccentPressed, "#0D47A1", "#2477D6" }, { KeyAccentFg, "#FFFFFF", "#FFFFFF" },
            { KeyAccentSoft, "#DCE8F7", "#26374D" }, { KeyGridHover, "#EEF3FA", "#2A2D2E" },
            { KeyGridSelected, "#D6E4F5", "#094771" }, { KeyGridSelectedHover, "#C4D8F0", "#0E5A8E" },
            { KeyTextPrimary, "#1E1E1E", "#F1F1F1" }, { KeyTextMuted, "#666666", "#9DA5B4" },
            { KeyTextSubtle, "#8A8A8A", "#6E7681" }, { KeyBorder, "#CCCCCC", "#3F3F46" },
            { KeySuccess, "#2E7D32", "#4CAF50" }, { KeySuccessHover, "#388E3C", "#66BB6A" },
            { KeyArchWall, "#6D4C41", "#BCAAA4" }, { KeyArchWallHover, "#795548", "#D7CCC8" },
            { KeyRefWall, "#00838F", "#4DD0E1" }, { KeyRefWallHover, "#0097A7", "#80DEEA" },
            { KeyWarmText, "#B45309", "#F59E0B" }, { KeyWarmTextHover, "#C2410C", "#FBBF24" },
        };

        /// <summary>
        /// This subkey under HKCU holds one DWORD per window type's full name, plus the Default
        /// value for IsDark.
        /// </summary>
        const string Reg = "Software\\QUANOVIO\\Theme";
        const string DefaultKey = "Default";

        /// <summary>
        /// Maps a full type name to its dark flag, compared ordinally and case-sensitively;
        /// Initialize and ToggleWindow fill it.
        /// </summary>
        static readonly Dictionary<string, bool> perWindow = new Dictionary<string, bool>();
        static bool loaded;

        /// <summary>
        /// IsDark is false, the light theme, until a saved Default value or a toggle sets it.
        /// </summary>
        public static bool IsDark { get; private set; }

        /// <summary>Reads the saved choices once per session; later calls do nothing.</summary>
        public static void Initialize()
        {
            // loaded is set before the read, so a missing key or a failed read leaves the defaults
            // in place for the session and is not retried.
            if (loaded) return;
            loaded = true;
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Reg))
                {
                    if (k == null) return;
                    foreach (string name in k.GetValueNames())
                    {
                        // Only a DWORD, read as a boxed int, can mean dark: 1 gives dark and 0
                        // gives light, while a string "1" or any other kind reads as light.
                        bool dark = k.GetValue(name) is int v && v != 0;
                        // The Default value goes to IsDark, not to the per-window map.
                        if (name == DefaultKey) IsDark = dark; else perWindow[name] = dark;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// All instances of one window class share a choice. A null window gives a null name and so
        /// gets IsDark.
        /// </summary>
        public static bool ForWindow(Window w) => ForWindow(w?.GetType().FullName);

        /// <summary>The window's own choice, or IsDark when it has never been toggled.</summary>
        public static bool ForWindow(string name)
        {
            Initialize();
            // A window that was never toggled gets IsDark, so with IsDark true and no entry the
            // window opens dark.
            return name != null && perWindow.TryGetValue(name, out bool dark) ? dark : IsDark;
        }

        /// <summary>Switches the window to the other theme, remembers it, and puts the shared brushes of the new theme in its resources.</summary>
        public static void ToggleWindow(Window w)
        {
            if (w == null) return;
            string name = w.GetType().FullName;
            // ForWindow also runs Initialize, so the saved values are loaded before this flip and
            // can't later overwrite it.
            bool dark = !ForWindow(name);
            perWindow[name] = dark;
            // The flip also becomes the default, so windows without their own toggle follow the
            // latest toggle of any window.
            IsDark = dark;
            Save(name, dark);
            Save(DefaultKey, dark);
            // Twenty rows give twenty brushes, taken from column 2 when dark and column 1 when
            // light. Only this window's resources change.
            for (int i = 0; i < SharedBrushes.GetLength(0); i++)
                w.Resources[SharedBrushes[i, 0]] = ToBrush(dark ? SharedBrushes[i, 2] : SharedBrushes[i, 1]);
        }

        /// <summary>The toggle shows the theme a click switches to.</summary>
        public static void SetToggle(Button button, bool dark)
        {
            if (button == null) return;
            // While dark, the sun is shown because a click switches to light; while light, the
            // crescent is shown.
            button.Content = dark ? "☀" : "☾";
            button.ToolTip = dark ? Lang.T("밝은 테마", "Light theme") : Lang.T("어두운 테마", "Dark theme");
        }

        static SolidColorBrush ToBrush(string hex)
        {
            // ConvertFromString throws on a malformed string, so every table entry must be a valid
            // colour.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush can't change and may be shared across threads.
            b.Freeze();
            return b;
        }

        static void Save(string name, bool dark)
        {
            try
            {
                // Each save opens the key anew. Errors are swallowed, so a failed write only loses
                // the choice for later sessions.
                using (var k = Registry.CurrentUser.CreateSubKey(Reg))
                    k?.SetValue(name, dark ? 1 : 0, RegistryValueKind.DWord);
            }
            catch { }
        }
    }
}
