namespace RevitBridge
{
    /// <summary>
    /// A source path with the number of tracked elements that carry it (RevisionUtilities.PickSourcePath).
    /// </summary>
    internal sealed class PathCount<TPath, TCount>
    {
        public readonly TPath Path;

        public readonly TCount Count;

        public PathCount(TPath path, TCount count)
        {
            Path = path;
            Count = count;
        }
    }
}
