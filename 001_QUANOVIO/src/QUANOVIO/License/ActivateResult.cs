namespace QUANOVIO.License
{
    /// <summary>
    /// The outcome of LicenseManager.Activate, one message each in the licence dialog.
    /// </summary>
    public enum ActivateResult
    {
        Success,
        InvalidKey,
        KeyExpired,
        MachineMismatch,
        EmailMismatch,
        SaveFailed
    }
}
