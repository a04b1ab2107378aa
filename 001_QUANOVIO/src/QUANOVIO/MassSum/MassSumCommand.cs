/*
 * Revit external command that checks for a paid license, then asks the shared App instance to show
 * or focus the Mass Summary window, and turns any exception into a Failed result carrying its
 * message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.MassSum
{
    /// <summary>
    /// Entry point ของ Mass Summary — ตรวจสิทธิ์แล้วเปิด/โฟกัสหน้าต่างผ่าน App.ShowOrFocusMassSum().
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class MassSumCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string msg, ElementSet elems)
        {
            try
            {
                // A failed license check returns Cancelled, so the window is never opened.
                if (!QUANOVIO.License.LicenseGuard.VerifyPaid()) { return Result.Cancelled; }
                App.Instance.ShowOrFocusMassSum(data.Application);
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                msg = ex.Message;
                return Result.Failed;
            }
        }
    }
}
