/*
 * Revit command that opens the FindCAD window without blocking for the active document. It fails
 * with a localized message when no project is open. It returns Succeeded right after Show, so
 * Revit regains control while the window stays open.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.FindCAD.UI;
using System;
using System.Windows.Interop;
using QUANOVIO.Shared;

namespace QUANOVIO.FindCAD.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FindCADCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                UIApplication uiApp = commandData.Application;
                if (uiApp.ActiveUIDocument == null)
                {
                    message = Lang.T("ไม่มีโครงการที่เปิดอยู่", "There are no open projects.");
                    return Result.Failed;
                }

                var window = new FindCADView(uiApp);
                var helper = new WindowInteropHelper(window);
                // The handle must exist before Owner can be set. Making Revit's main window the
                // owner keeps the tool window in front of Revit and minimizes it with Revit.
                helper.EnsureHandle();
                helper.Owner = commandData.Application.MainWindowHandle;

                // ✅ ใช้แบบไม่บล็อก Revit
                window.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception while building or showing the window becomes the failure message
                // Revit reports.
                message = ex.Message;
                return Result.Failed;
            }
        }

    }
}
