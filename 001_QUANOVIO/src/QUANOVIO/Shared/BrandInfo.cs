namespace QUANOVIO.Shared
{
    public static class BrandInfo
    {
        /// <summary>The folder under %APPDATA% where features keep their newer stores.</summary>
        public const string NewStorageFolder = "QUANOVIO";
    }
}
