using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoSlab;

[Transaction(TransactionMode.Manual)]
public class AutoSlabCommand : IExternalCommand
{
    // Trạng thái cửa sổ và handler
    private static AutoSlabWindow? _window;
    private static AutoSlabHandler? _handler;
    private static ExternalEvent? _externalEvent;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // Kiểm tra license mỗi lần mở. Trả Cancelled (không Failed).
            if (!QUANOVIO.License.LicenseGuard.VerifyPaid()) return Result.Cancelled;

            // Handler and event are created and cleared together, so a null handler means no event
            // exists.
            if (_handler == null)
            {
                _handler = new AutoSlabHandler();
                // Reuse singleton ExternalEvent (queued).
                _externalEvent = SafeEvent.Create(_handler);
            }

            if (_window == null)
            {
                // Truyền ExternalEvent + Handler vào cửa sổ
                _window = new AutoSlabWindow(_externalEvent!, _handler);
                _handler.WindowInstance = _window;

                // Cho cửa sổ làm con của Revit
                try
                {
                    var helper = new WindowInteropHelper(_window);
                    IntPtr hwndParent = commandData.Application.MainWindowHandle;
                    // Owner is set only when Revit returns a handle; an owned window stays above
                    // Revit and minimises with it.
                    if (hwndParent != IntPtr.Zero)
                        helper.Owner = hwndParent;
                }
                catch (Exception) { /* Không lấy được handle thì bỏ qua */ }

                // Clearing all three lets the next run build a new window, handler and event
                // instead of restoring a closed window.
                _window.Closed += (s, d) =>
                {
                    _window = null;
                    _handler = null;
                    _externalEvent = null;
                };

                // Tải dữ liệu lúc mở cửa sổ (queued qua singleton).
                _handler!.Action = ApiAction.RefreshData;
                SafeEvent.RaiseQueued(_externalEvent!);

                // Show is modeless, so the command returns while the window stays open.
                _window.Show();
            }
            else
            {
                // Cửa sổ đã mở → đưa lên trước, không tạo lại.
                WindowHelper.Restore(_window);
            }

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = Lang.T("Lỗi mở Auto Lập mặt bằng: ", "Error opening Auto Slab: ") + ex.Message;
            Msg.Show(message, Lang.T("Lỗi Auto Lập mặt bằng", "Auto Slab Error"));
            return Result.Failed;
        }
    }
}
