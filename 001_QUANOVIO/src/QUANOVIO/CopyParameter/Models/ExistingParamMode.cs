namespace QUANOVIO.CopyParameter.Models
{
    /// <summary>
    /// What to do with a parameter the target already binds. The numbers are those CopyParamStore.State.ExistingMode
    /// keeps (0 keep, 1 overwrite, 2 skip). The window's "keep" is the mode ApplyTo reads as Merge: the existing
    /// categories are kept and the new ones added.
    /// </summary>
    public enum ExistingParamMode
    {
        Keep = 0,
        Overwrite = 1,
        Skip = 2,
        Merge = Keep
    }
}
