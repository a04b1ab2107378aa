/*
 * A transaction failure preprocessor that deletes every warning and stores the description of the
 * first non-warning failure in Error. Once Error is set, it returns ProceedWithRollBack. Attach
 * installs a new instance on a transaction and returns it, so the caller can read Error after
 * committing.
 */
using Autodesk.Revit.DB;
using System.Linq;

namespace QUANOVIO.Shared
{
    public sealed class QuietFailures : IFailuresPreprocessor
    {
        public string Error { get; private set; }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
        {
            try
            {
                foreach (var m in a.GetFailureMessages().ToList())
                {
                    if (m.GetSeverity() == FailureSeverity.Warning)
                        a.DeleteWarning(m);
                    else if (Error == null)
                    {
                        // Later errors are ignored. If reading the description throws, a generic
                        // text is stored instead, so Error still becomes non-null.
                        try { Error = m.GetDescriptionText(); }
                        catch { Error = Resources.Strings.UnknownFailure(); }
                    }
                }
            }
            catch { }
            return Error == null ? FailureProcessingResult.Continue
                                 : FailureProcessingResult.ProceedWithRollBack;
        }

        public static QuietFailures Attach(Transaction tx)
        {
            var q = new QuietFailures();
            var o = tx.GetFailureHandlingOptions();
            o.SetFailuresPreprocessor(q);
            // Clears the failures after a rollback, so the reported error is not also raised
            // through Revit's own handling.
            o.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(o);
            return q;
        }
    }
}
