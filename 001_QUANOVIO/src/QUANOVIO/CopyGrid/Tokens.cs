using QUANOVIO.Shared;

namespace QUANOVIO.CopyGrid
{
    /// <summary>
    /// Colours of the Copy Grid windows. The plain names are the classic palette that
    /// GridCopyWindow sets under the same keys; the Prem names are the dark one of ThemeManager.
    /// </summary>
    public static class Tokens
    {
        public const string Bg = "#FAFAFA";
        public const string Surface = "#FFFFFF";
        public const string BorderDefault = "#9E9E9E";
        public const string RevitOrange = "#E67E22";
        public const string TextMedium = "#535353";
        public const string TextOnDark = "#FFFFFF";

        public const string PremBg = ThemeManager.DarkBg;
        public const string PremSurface = ThemeManager.DarkBgSecondary;
        public const string PremSurfaceAlt = ThemeManager.DarkBgTertiary;
        public const string PremSurfaceHover = ThemeManager.DarkBgHover;
        public const string PremBorderSubtle = ThemeManager.DarkBorderSecondary;
        public const string PremBorderStrong = ThemeManager.DarkBorderPrimary;
        public const string PremBorderDefault = ThemeManager.DarkBorderPrimary;
        public const string PremAccent = RevitOrange;
        public const string PremAccentDark = "#BF6A00";
        public const string PremTextPrimary = ThemeManager.DarkTextPrimary;
        public const string PremTextMedium = ThemeManager.DarkTextSecondary;
        public const string PremTextMuted = ThemeManager.DarkTextSecondary;
        public const string PremTextOnDark = TextOnDark;
        public const string PremLink = ThemeManager.DarkAccentPrimary;
        public const string PremWarnBg = ThemeManager.DarkBgTertiary;
        public const string PremWarnBorder = "#FFD54F";
        public const string PremWarnText = "#FFD54F";
    }
}
