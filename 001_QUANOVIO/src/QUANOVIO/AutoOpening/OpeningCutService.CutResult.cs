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
        // ComputeCut names the same four outcomes in order.
        Primary = Inside,
        Secondary = Single,
        Tertiary = Double,
        Quaternary = Failed,
    }
}
