namespace QUANOVIO.AutoLink
{
    /// <summary>
    /// How a file name was matched to its counterpart: same name, one name inside the other, or only alike.
    /// </summary>
    public enum MatchKind
    {
        Exact,
        Partial,
        Fuzzy
    }
}
