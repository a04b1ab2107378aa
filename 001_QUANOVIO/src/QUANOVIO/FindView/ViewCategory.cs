namespace QUANOVIO.FindView
{
    /// <summary>
    /// The kind of view that a ViewCategoryItem stands for. No caller names a value.
    /// </summary>
    public enum ViewCategory
    {
    }
}
