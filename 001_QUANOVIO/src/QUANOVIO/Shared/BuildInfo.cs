namespace QUANOVIO.Shared
{
    public static class BuildInfo
    {
        /// <summary>The add-in's folder under %APPDATA%.</summary>
        public const string VendorDir = "QUANOVIO";
    }
}
