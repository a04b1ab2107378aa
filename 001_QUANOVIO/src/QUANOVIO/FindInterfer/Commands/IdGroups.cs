namespace QUANOVIO.FindInterfer.Commands
{
    /// <summary>
    /// Stands in for the program's hidden text table: each value is its own key.
    /// </summary>
    public static class IdGroups
    {
        public const string Separator = "Separator";
    }
}
