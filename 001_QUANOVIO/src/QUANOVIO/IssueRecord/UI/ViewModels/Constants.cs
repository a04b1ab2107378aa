namespace QUANOVIO.IssueRecord.UI.ViewModels
{
    public static class Constants
    {
        /// <summary>The colour a new group starts with, the orange of IssueGroup.ColorHex.</summary>
        public const string HighlightColor = "#FF5722";
    }
}
