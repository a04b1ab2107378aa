namespace QUANOVIO.Shared
{
    /// <summary>
    /// What a batch does with the host model while it writes to linked files. HostSwap.Begin leaves
    /// the host open for Ignore, syncs a workshared host first for Sync and saves it otherwise.
    /// </summary>
    public enum HostCloseMode
    {
        None,
        Off,
        Ignore,
        Keep,
        Copy,
        Sync,
        HostSwap
    }
}
