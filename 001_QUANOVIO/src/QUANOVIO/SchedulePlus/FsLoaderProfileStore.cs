namespace QUANOVIO.SchedulePlus
{
    /// <summary>Separators of the saved plan and profile files: list entries are joined with a tab, lines end in LF.</summary>
    internal static class FsLoaderProfileStore
    {
        public const string kExPathTab = "\t";
        public const string kExPathCr = "\r\n";
        public const string kExPathLf = "\n";
    }
}
