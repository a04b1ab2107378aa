namespace QUANOVIO.Shared
{
    /// <summary>Resource keys shared by the add-in's windows.</summary>
    public static class Keys
    {
        public const string FontSize = "QFontSize";
    }
}
