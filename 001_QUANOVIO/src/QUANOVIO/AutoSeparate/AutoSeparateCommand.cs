/*
 * Opens the AutoSeparate window as a modeless tool from a Revit command, and fails when there is
 * no active document or the model has never been saved. The window, external event and handler are
 * kept in static fields, so a later run can bring back a window that is still loaded instead of
 * opening a second one. Otherwise a new handler, event and window are built together, so that the
 * window uses the event bound to that handler.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoSeparate;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class AutoSeparateCommand : IExternalCommand
{
    /// <summary>
    /// Shared across runs: a window that is still loaded is restored instead of rebuilt.
    /// </summary>
    internal static AutoSeparateWindow activeWindow;
    internal static ExternalEvent separateEvent;
    internal static WorksetSeparatorHandler separatorHandler;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            UIApplication uiapp = commandData.Application;
            Document doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null)
            {
                message = Lang.T("No active document.", "ไม่มีเอกสารที่ใช้งานอยู่");
                return Result.Failed;
            }
            // An empty PathName means the model was never saved, so there is no default output
            // folder.
            if (string.IsNullOrEmpty(doc.PathName))
            {
                Msg.Show(Lang.T("This model is not saved yet, so there is no home folder to default to.", "ยังไม่ได้บันทึกโมเดล จึงยังไม่มีโฟลเดอร์")
                    + Lang.T(" Save the model as a project (.rvt) first.", " กรุณาบันทึกเป็นโปรเจกต์ (.rvt) ก่อน"),
                    "AutoSeparate");
                return Result.Failed;
            }

            // Reuses the open window unless DocBinding.ReleaseIfStale returns true for it; in that
            // case a new set is built below.
            if (activeWindow != null && activeWindow.IsLoaded && !DocBinding.ReleaseIfStale(activeWindow)) { WindowHelper.Restore(activeWindow); return Result.Succeeded; }
            // Releases the previous event before its reference is overwritten.
            if (separateEvent != null) separateEvent.Dispose();
            separatorHandler = new WorksetSeparatorHandler();
            separateEvent = SafeEvent.Create(separatorHandler);
            activeWindow = new AutoSeparateWindow(uiapp, separateEvent, separatorHandler);
            // Parent the window to Revit so it never slips behind the host.
            try { var interop = new System.Windows.Interop.WindowInteropHelper(activeWindow); interop.EnsureHandle(); interop.Owner = uiapp.MainWindowHandle; } catch { }
            // Show keeps the window modeless, so Execute returns while the window stays open.
            activeWindow.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}

public class CommandAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication uiApp, CategorySet selectedCategories)
    {
        try
        {
            // Disable (grey out) when the model has never been saved: there is no home for the split output.
            Document doc = uiApp.ActiveUIDocument?.Document;
            // Applies the same two checks as the start of Execute.
            return doc != null && !string.IsNullOrEmpty(doc.PathName);
        }
        catch { return false; }
    }
}
