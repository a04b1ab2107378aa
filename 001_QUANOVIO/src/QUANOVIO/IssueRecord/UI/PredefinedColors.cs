using QUANOVIO.IssueRecord.UI.ViewModels;

namespace QUANOVIO.IssueRecord.UI
{
    /// <summary>
    /// The swatches the colour picker offers, as #RRGGBB. The first is the default group colour.
    /// </summary>
    public static class PredefinedColors
    {
        public static readonly string[] All =
        {
            Constants.HighlightColor, "#E53935", "#FFC107", "#8BC34A", "#4CAF50", "#009688",
            "#00BCD4", "#1E90FF", "#3F51B5", "#9C27B0", "#E91E63", "#795548", "#607D8B", "#212121"
        };

        public static string GetDefault() => All[0];
    }
}
