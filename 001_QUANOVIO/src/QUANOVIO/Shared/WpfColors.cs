/*
 * Fixed #RRGGBB strings for status text (warning, error, info and success) plus three plain hues;
 * being strings rather than brushes, each use converts them itself.
 */
namespace QUANOVIO.Shared
{
    /// <summary>Status colours for text in the add-in's windows.</summary>
    public static class WpfColors
    {
        public const string COL_WARN = "#D97706";
        public const string COL_ERROR = "#DC2626";
        public const string COL_INFO = "#0284C7";
        public const string COL_SUCCESS = "#16A34A";
        public const string COL_YELLOW = "#CA8A04";
        public const string COL_BLUE = "#2563EB";
        public const string COL_GREEN = "#22C55E";
    }
}
