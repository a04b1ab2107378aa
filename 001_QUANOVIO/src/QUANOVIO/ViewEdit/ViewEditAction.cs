namespace QUANOVIO.ViewEdit;

/// <summary>
/// The work that the next ViewEditHandler run does.
/// </summary>
public enum ViewEditAction
{
    None,
    ReadViewport,
    ApplyPosition,
    AutoMatch
}
