namespace QUANOVIO.FilterPlus.Services;

/// <summary>
/// Stands in for the program's hidden text table: each lookup returns its own key.
/// </summary>
public static class LocalizationManager
{
    public static string GetString(string key) => key;

    public static string GetFormattedString(string key, params object[] args) => key;
}
