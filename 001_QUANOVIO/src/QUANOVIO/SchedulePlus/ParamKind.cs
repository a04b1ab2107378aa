namespace QUANOVIO.SchedulePlus
{
    /// <summary>Source of a schedule field's parameter, as read from a key suffix or a live parameter.</summary>
    public enum ParamKind
    {
        Unknown,
        BuiltIn,
        User,
        Other
    }
}
