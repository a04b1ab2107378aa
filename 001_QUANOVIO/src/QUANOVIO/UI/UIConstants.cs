namespace QUANOVIO.UI
{
    /// <summary>
    /// Formats shared by the windows.
    /// </summary>
    public static class UIConstants
    {
        /// <summary>Local date and time to the minute, e.g. 2026-03-01 14:05.</summary>
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm";
    }
}
