namespace QUANOVIO.AutoSeparate;

// The work the window asks of WorksetSeparatorHandler on its next raise.
public enum HandlerRequest
{
    None,
    LoadParams,
    LoadValues,
    LoadExcludeValues,
    StartSeparation
}
