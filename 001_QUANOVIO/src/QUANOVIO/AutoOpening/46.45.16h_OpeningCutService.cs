namespace QUANOVIO.AutoOpening;

public static partial class OpeningCutService
{
    /// <summary>
    /// Outcome of one cut attempt; each member has a fixed explicit value.
    /// </summary>
    private enum CutResult
    {
        Inside = 0,
        Single = 1,
        Double = 2,
        Failed = 3,
    }
}
