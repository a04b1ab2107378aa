/*
 * Names the resource keys of the CSV Plus window's theme and gives each a colour string for the
 * dark and the light theme. Most colours are ThemeManager constants, so this palette follows the
 * shared one. The literal greys, hint golds and pressed blues fill roles that ThemeManager has no
 * constant for. A key's suffix matches a field name in Dark and Light; for example, KeyTextDim
 * goes with Dark.TextDim and Light.TextDim.
 */
namespace QUANOVIO.Shared
{
    /// <summary>
    /// The CSV Plus window's theme: the resource keys its XAML binds through DynamicResource, and
    /// the #RRGGBB colour each key takes in the dark and the light theme, drawn from ThemeManager's.
    /// </summary>
    public static class Palette
    {
        /// <summary>
        /// The CsvPlus prefix keeps these keys apart from ThemeManager's Theme-prefixed keys, so
        /// both sets can live in one resource dictionary.
        /// </summary>
        public const string KeyWindowBg = "CsvPlus.WindowBg";
        public const string KeyChromeBg = "CsvPlus.ChromeBg";
        public const string KeyInputBg = "CsvPlus.InputBg";
        public const string KeyTextPrimary = "CsvPlus.TextPrimary";
        public const string KeyTextMuted = "CsvPlus.TextMuted";
        public const string KeyTextDim = "CsvPlus.TextDim";
        public const string KeyTextVeryDim = "CsvPlus.TextVeryDim";
        public const string KeyBorder = "CsvPlus.Border";
        public const string KeySeparator = "CsvPlus.Separator";
        public const string KeyHint = "CsvPlus.Hint";
        public const string KeyPrimary = "CsvPlus.Primary";
        public const string KeyPrimaryPressed = "CsvPlus.PrimaryPressed";
        public const string KeyAccent = "CsvPlus.Accent";
        public const string KeySubtleAccent = "CsvPlus.SubtleAccent";
        public const string KeyTextOnPrimary = "CsvPlus.TextOnPrimary";

        public static class Dark
        {
            /// <summary>
            /// The window, chrome and input backgrounds step up from #1E1E1E to #252526 to #2D2D30,
            /// each a little lighter than the one before.
            /// </summary>
            public const string WindowBg = ThemeManager.DarkBg;
            public const string ChromeBg = ThemeManager.DarkBgSecondary;
            public const string InputBg = ThemeManager.DarkBgTertiary;
            public const string TextPrimary = ThemeManager.DarkTextPrimary;
            public const string TextMuted = ThemeManager.DarkTextSecondary;
            /// <summary>
            /// These are literal greys below TextMuted. TextVeryDim is lower than TextDim in every
            /// channel, so it stands out least on the dark background.
            /// </summary>
            public const string TextDim = "#7A7A80";
            public const string TextVeryDim = "#5A5A60";
            public const string Border = ThemeManager.DarkBorderPrimary;
            public const string Separator = ThemeManager.DarkBorderSecondary;
            public const string Hint = "#C8A860";
            public const string Primary = ThemeManager.DarkAccentPrimary;
            public const string PrimaryPressed = "#2A74CC";
            public const string SubtleAccent = ThemeManager.DarkBgHover;
            public const string TextOnPrimary = "#FFFFFF";
        }

        public static class Light
        {
            public const string WindowBg = ThemeManager.LightBg;
            public const string ChromeBg = ThemeManager.LightBgSecondary;
            /// <summary>
            /// Unlike the dark theme, inputs here take ChromeBg's white rather than a tertiary
            /// shade.
            /// </summary>
            public const string InputBg = ThemeManager.LightBgSecondary;
            public const string TextPrimary = ThemeManager.LightTextPrimary;
            public const string TextMuted = ThemeManager.LightTextSecondary;
            public const string TextDim = "#8A8A8A";
            public const string Border = ThemeManager.LightBorderPrimary;
            public const string Separator = ThemeManager.LightBorderSecondary;
            public const string Hint = "#8A6D1F";
            public const string Primary = ThemeManager.LightAccentPrimary;
            /// <summary>
            /// This is the same blue as the light colour of ThemeManager.KeyAccentPressed.
            /// </summary>
            public const string PrimaryPressed = "#0D47A1";
            public const string SubtleAccent = ThemeManager.LightBgTertiary;
            public const string TextOnPrimary = "#FFFFFF";
        }
    }
}
