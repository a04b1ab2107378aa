// Stand-in for Revit's API: Autodesk.Revit.DB.RelinquishOptions.
namespace Autodesk.Revit.DB
{
    public class RelinquishOptions
    {
        /// <summary>
        /// Revit's per-kind relinquish flags are absent.
        /// </summary>
        public RelinquishOptions(bool relinquishEverything) { RelinquishEverything = relinquishEverything; }

        internal bool RelinquishEverything { get; }
    }
}
