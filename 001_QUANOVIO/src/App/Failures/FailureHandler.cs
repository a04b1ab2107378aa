namespace App.Failures
{
    using System.Linq;
    using Autodesk.Revit.DB;

    /// <summary>
    /// 경고는 삭제하고 해결 방법이 있는 그 밖의 실패는 해결 처리하는 실패 전처리기.
    /// </summary>
    internal sealed class FailureHandler : IFailuresPreprocessor
    {
        /// <summary>
        /// Warnings are deleted and all others that offer a resolution are resolved. Continue is
        /// returned so the transaction goes on without stopping for input.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            foreach (FailureMessageAccessor message in accessor.GetFailureMessages().ToList())
            {
                if (message.GetSeverity() == FailureSeverity.Warning)
                {
                    accessor.DeleteWarning(message);
                }
                else if (message.HasResolutions())
                {
                    accessor.ResolveFailure(message);
                }
            }

            return FailureProcessingResult.Continue;
        }
    }
}
