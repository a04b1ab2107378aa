namespace QUANOVIO.Shared
{
    /// <summary>SplitRun.AfterBatch's answer: what the batch does after a round.</summary>
    public enum SplitNext
    {
        /// <summary>Nothing is left, or the run was not split.</summary>
        Finished,
        /// <summary>Run the next round now.</summary>
        Continue,
        /// <summary>The plan is kept and offered again when the project opens.</summary>
        Later,
        /// <summary>The plan was closed as done.</summary>
        Cancel
    }
}
