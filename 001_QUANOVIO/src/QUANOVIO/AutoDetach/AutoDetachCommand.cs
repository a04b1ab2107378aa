/*
 * Revit external command that asks the application singleton to show or focus the Auto Detach
 * window. Any exception becomes the message returned to Revit, along with a Failed result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace QUANOVIO.AutoDetach;

/// <summary>Revit ribbon command — mở/focus cửa sổ Auto Detach panel.</summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class AutoDetachCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            QUANOVIO.App.Instance.ShowOrFocusAutoDetach(commandData.Application);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }
    }
}
