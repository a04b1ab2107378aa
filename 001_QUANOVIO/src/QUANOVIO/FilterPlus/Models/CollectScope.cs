namespace QUANOVIO.FilterPlus.Models
{
    /// <summary>
    /// Where the element tree was collected from.
    /// </summary>
    public enum CollectScope
    {
        Selection,
        CurrentView,
        AllViews,
        WholeModel
    }
}
