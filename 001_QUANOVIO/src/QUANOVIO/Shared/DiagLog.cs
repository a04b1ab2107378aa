namespace QUANOVIO.Shared
{
    /// <summary>
    /// The switch for the diagnostic logs the handlers write. It is off unless something turns it
    /// on, and each log checks it on every call.
    /// </summary>
    public static class DiagLog
    {
        public static volatile bool Enabled;
    }
}
