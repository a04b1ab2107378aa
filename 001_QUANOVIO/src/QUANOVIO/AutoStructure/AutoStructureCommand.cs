/*
 * Revit command that keeps a single modeless AutoStructure window, creating it when needed and
 * otherwise restoring the open one.
 */
using System; using Autodesk.Revit.UI; using Autodesk.Revit.Attributes; using Autodesk.Revit.DB;
namespace QUANOVIO.AutoStructure {
    [TransactionAttribute(TransactionMode.Manual)] public class AutoStructureCommand : IExternalCommand {
        static AutoStructureWindow openWindow;
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            try {
                // Returns Cancelled without opening anything when the license check fails.
                if (!QUANOVIO.License.LicenseGuard.VerifyPaid()) return Result.Cancelled;
                // Because of short-circuiting, ReleaseIfStale runs only when a loaded window
                // already exists; a true result replaces it.
                if (openWindow == null || !openWindow.IsLoaded || QUANOVIO.Shared.DocBinding.ReleaseIfStale(openWindow)) {
                    openWindow = new AutoStructureWindow(commandData.Application);
                    // Pin the modeless tool to Revit's main window
                    var owi = new System.Windows.Interop.WindowInteropHelper(openWindow);
                    owi.EnsureHandle(); owi.Owner = commandData.Application.MainWindowHandle;
                    // Clearing the static on close lets the next run build a fresh window.
                    openWindow.Closed += (s, d) => openWindow = null;
                    openWindow.Show();
                } else QUANOVIO.Shared.WindowHelper.Restore(openWindow);
                return Result.Succeeded;
            } catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }
}
