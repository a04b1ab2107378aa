namespace QUANOVIO.Favorites
{
    /// <summary>
    /// How the ribbon treats favourites. Stored in the registry as its number, 0 to 3.
    /// </summary>
    public enum FavoriteMode
    {
        Off,
        OnlyFavorites,
        Highlight,
        Remote
    }
}
