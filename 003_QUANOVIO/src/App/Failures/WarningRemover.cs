/*
 * Deletes every warning-severity failure message Revit reports, leaving errors and other
 * severities untouched, then lets processing continue.
 */
using Autodesk.Revit.DB;
using System.Linq;

namespace App.Failures
{
    internal sealed class WarningRemover : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            // ToList enumerates a snapshot, so deleting warnings inside the loop does not change
            // the sequence being iterated.
            foreach (FailureMessageAccessor message in accessor.GetFailureMessages().ToList())
            {
                if (message.GetSeverity() == FailureSeverity.Warning)
                {
                    accessor.DeleteWarning(message);
                }
            }
            return FailureProcessingResult.Continue;
        }
    }
}
