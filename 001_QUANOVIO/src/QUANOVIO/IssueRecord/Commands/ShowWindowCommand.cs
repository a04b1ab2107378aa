/*
 * Revit command that stores the calling UIApplication on App and asks App.Instance to show the
 * IssueRecord window or bring it forward, turning any exception into a localized error message and
 * a Failed result.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.IssueRecord.Commands;

/// <summary>
/// Lệnh khởi động/focus cửa sổ IssueRecord.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class ShowWindowCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // Assigned before ShowOrFocusWindow runs, so App.UIApp already holds this call's
            // application during it.
            App.UIApp = commandData.Application;
            App.Instance.ShowOrFocusWindow(commandData.Application);
            return Result.Succeeded;
        }
        catch (System.Exception ex)
        {
            message = Lang.T(
                "Lỗi khi mở cửa sổ Quản lý Issue: ",
                "Error opening Issue Manager: ") + ex.Message;
            return Result.Failed;
        }
    }
}
