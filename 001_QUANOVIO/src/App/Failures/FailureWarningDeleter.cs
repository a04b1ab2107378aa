/*
 * Removes every warning-severity failure message raised during a Revit transaction and lets
 * processing continue, leaving errors and other severities to Revit's normal handling.
 */
using System.Linq;
namespace App.Failures;

/// <summary>
/// Скрывает предупреждения Revit при транзакциях
/// </summary>
internal sealed class FailureWarningDeleter : Autodesk.Revit.DB.IFailuresPreprocessor
{
    public Autodesk.Revit.DB.FailureProcessingResult PreprocessFailures(Autodesk.Revit.DB.FailuresAccessor accessor)
    {
        // The messages are copied into a list first, so warnings are deleted while looping over a
        // fixed snapshot.
        foreach (Autodesk.Revit.DB.FailureMessageAccessor item in accessor.GetFailureMessages().ToList())
        {
            if (item.GetSeverity() == Autodesk.Revit.DB.FailureSeverity.Warning)
                accessor.DeleteWarning(item);
        }
        // Continue lets Revit proceed with whatever failures remain.
        return Autodesk.Revit.DB.FailureProcessingResult.Continue;
    }
}
