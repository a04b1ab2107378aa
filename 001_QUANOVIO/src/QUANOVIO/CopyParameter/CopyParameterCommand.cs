/*
 * Revit command that asks the shared App instance to show or focus the copy-parameter window,
 * turning any exception into a failed result.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using QUANOVIO;

namespace QUANOVIO.CopyParameter;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class CopyParameterCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            App.Instance.ShowOrFocusCopyParameter(commandData.Application);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Revit shows this message text to the user when the command returns Failed.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
