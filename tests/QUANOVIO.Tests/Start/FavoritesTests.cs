/*
 * Saves a list with padded, differently cased, empty and blank entries, then checks that two keys
 * are kept, that matching ignores case, and that Reset empties the store.
 */
using QUANOVIO.Favorites;
using Xunit;

namespace QUANOVIO.Tests.Start;

public class FavoritesTests
{
    [Fact]
    public void Favourites_are_kept_trimmed_and_once_whatever_their_case_until_reset()
    {
        FavoriteStore.Save(new[] { " FindView ", "findview", "", "  ", "CopyView" });

        Assert.Equal(2, FavoriteStore.Keys.Count);
        Assert.True(FavoriteStore.IsFavorite("FINDVIEW"));
        Assert.False(FavoriteStore.IsFavorite(""));

        FavoriteStore.Reset();
        Assert.Empty(FavoriteStore.Keys);
    }
}
