namespace RevitBridge
{
    /// <summary>
    /// An item with the score it got from a query (HelpIndex.BuildSummary ranks entries by it).
    /// </summary>
    internal sealed class ItemScore<TSubject, TScore>
    {
        public readonly TSubject Subject;

        public readonly TScore score;

        public ItemScore(TSubject subject, TScore score)
        {
            Subject = subject;
            this.score = score;
        }
    }
}
