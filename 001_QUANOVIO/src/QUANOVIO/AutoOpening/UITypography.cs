namespace QUANOVIO.AutoOpening
{
    /// <summary>The font the code-built dialogs use (the other windows name Segoe UI too).</summary>
    public static class UITypography
    {
        public const string DefaultFamily = "Segoe UI";
    }
}
