namespace QUANOVIO.CopyParameter.Handlers
{
    /// <summary>
    /// CopyParamHandler's two passes: read the chosen parameters from the sources, then apply them to the targets.
    /// </summary>
    public enum CopyParamMode
    {
        Collect,
        Apply
    }
}
