namespace QUANOVIO.IdPlus
{
    /// <summary>The request that IdPlusWindow hands to <see cref="IdPlusHandler"/> before raising its event.</summary>
    public enum IdPlusAction
    {
        None,
        Search,
        FromSelection,
        Zoom,
        SectionBox,
        PpaBox,
        CreateDummies,
        DeleteDummies,
        CreateObjectFilter,
        DeleteFilter,
    }
}
