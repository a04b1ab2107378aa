// Stands in for the hidden text tables of Schedule Plus (HeaderLabels, SpWarning, SpSchedulePlusConfig,
// CommonLabel, LangM): their text is not shipped, so each entry holds, or returns, its own key.
namespace QUANOVIO.SchedulePlus
{
    internal static class HeaderLabels
    {
        public const string ActiveKey = "ActiveKey";
        public const string Count = "Count";
        public const string DocumentName = "DocumentName";
        public const string EditingDash = "EditingDash";
        public const string HeaderDash = "HeaderDash";
        public const string HelperColumn1 = "HelperColumn1";
        public const string HelperColumn2 = "HelperColumn2";
        public const string ItemCode = "ItemCode";
        public const string ItemLevel = "ItemLevel";
        public const string KeyDelimiter = "KeyDelimiter";
        public const string Level = "Level";
        public const string LevelConcatKey = "LevelConcatKey";
        public const string SH = "SH";
        public const string SheetMarker = "SheetMarker";
        public const string TabSeparator = "TabSeparator";
    }

    internal static class SpWarning
    {
        public const string ScElemId = "ScElemId";
        public const string ScHostOriginalRowNumber = "ScHostOriginalRowNumber";
        public const string ScLinkDocId = "ScLinkDocId";
        public const string ScLinkOriginalRowNumber = "ScLinkOriginalRowNumber";
        public const string ScName = "ScName";
        public const string ScRowFingerprint = "ScRowFingerprint";
    }

    internal static class SpSchedulePlusConfig
    {
        public const string MaterialRowWarningColumnHeader = "MaterialRowWarningColumnHeader";
    }

    internal static class CommonLabel
    {
        public const string BuiltIns = "BuiltIns";
        public const string Loading = "Loading";
        public const string Off = "Off";
        public const string Zero = "Zero";
    }

    internal static class LangM
    {
        public static string L(string key) => key;
    }
}
