// Stand-in for Revit's API: Autodesk.Revit.DB.SynchronizeWithCentralOptions.
namespace Autodesk.Revit.DB
{
    public class SynchronizeWithCentralOptions
    {
        /// <summary>
        /// Kept but never read back here, unlike Revit's class, whose GetRelinquishOptions returns
        /// them.
        /// </summary>
        private RelinquishOptions _relinquish = new RelinquishOptions(false);

        public string Comment { get; set; } = string.Empty;
        public bool SaveLocalBefore { get; set; } = true;
        public bool SaveLocalAfter { get; set; } = true;

        public void SetRelinquishOptions(RelinquishOptions options) => _relinquish = options;
    }
}
