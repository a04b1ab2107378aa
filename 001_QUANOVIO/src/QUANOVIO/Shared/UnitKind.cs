namespace QUANOVIO.Shared
{
    /// <summary>The kind of value a box bound by ProjUnits holds: none, a length or an angle.</summary>
    public enum UnitKind
    {
        None,
        Length,
        Angle
    }
}
