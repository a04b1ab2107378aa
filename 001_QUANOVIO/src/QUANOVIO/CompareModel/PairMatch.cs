namespace QUANOVIO.CompareModel;

/// <summary>How the two files of a <see cref="FilePair"/> were paired.</summary>
public enum PairMatch
{
    None,
    Host,
    Folder,
    Exact,
    Partial,
    Fuzzy,
    Manual,
}
