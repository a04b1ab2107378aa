namespace QUANOVIO.IssueRecord.Services.Handlers
{
    /// <summary>
    /// Where AddElementsHandler takes the elements it adds to a group from.
    /// </summary>
    public enum AddSource
    {
        HostPick,
        LinkedPick,
        ById
    }
}
