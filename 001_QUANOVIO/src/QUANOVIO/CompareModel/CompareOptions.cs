namespace QUANOVIO.CompareModel;

/// <summary>What a model comparison checks beside added and deleted elements, and its tolerances.</summary>
public sealed class CompareOptions
{
    public bool Links { get; set; }
    public bool Size { get; set; }
    public bool Location { get; set; }
    public bool Params { get; set; }

    /// <summary>A size change counts when volume, surface or length differ by more than this percent.</summary>
    public double SizeTolPct { get; set; } = 1.0;

    /// <summary>A move counts when it is longer than this many millimetres.</summary>
    public double MoveTolMm { get; set; } = 10.0;
}
