/*
 * Revit external command that opens the CsvPlus window, or brings it forward, through
 * App.Instance. It first requires LicenseGuard.VerifyPaid to pass. Manual transaction mode means
 * Revit opens no transaction for it, so any model edits must start their own.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.License;
using Lang = QUANOVIO.Shared.Lang;
using System;
using System.Windows;
using System.Windows.Interop;


namespace QUANOVIO.CsvPlus.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CsvPlusCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
                              ref string message,
                              ElementSet elements)
        {
            try
            {
                // A failed license check returns Cancelled rather than Failed, so no error message
                // is set for Revit to show.
                if (!LicenseGuard.VerifyPaid())
                    return Result.Cancelled;

                App.Instance.ShowOrFocusCsvPlus(commandData.Application);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception becomes a Failed result, and Revit reports the message: a Lang.T
                // resource prefix followed by the exception text.
                message = Lang.T(Resources.Strings.aeD(), Resources.Strings.aed()) + ex.Message;
                return Result.Failed;
            }
        }
    }

}
