namespace QUANOVIO.License
{
    /// <summary>
    /// What LicenseManager.Check found. Only Expired and Tampered lock the paid tools.
    /// </summary>
    public enum LicenseStatus
    {
        Trial,
        Licensed,
        Expired,
        Tampered
    }
}
