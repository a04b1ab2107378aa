namespace QUANOVIO.CsvPlus.Handlers
{
    /// <summary>
    /// The kinds of type whose layers CSV Plus exports and imports. Foundation means the
    /// structural foundation slab types, read and written as floor types.
    /// </summary>
    public enum CsvPlusCategory
    {
        Wall,
        Floor,
        Foundation,
        Ceiling
    }
}
