namespace QUANOVIO.AutoDetach.Models
{
    /// <summary>
    /// Where one file of the batch stands; a new row starts Waiting.
    /// </summary>
    public enum FileStatus
    {
        Waiting,
        Processing,
        Done,
        Error,
        Skipped
    }
}
