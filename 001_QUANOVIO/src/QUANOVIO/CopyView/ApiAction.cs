namespace QUANOVIO.CopyView
{
    /// <summary>
    /// The work that the next RevitApiHandler run does.
    /// </summary>
    public enum ApiAction
    {
        None,
        RefreshViews,
        CopyViews,
        RenameView,
        BatchRenameViews,
        CopyViewStyle,
        RenameViewByCadName
    }
}
