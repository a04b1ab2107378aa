// Stand-in for Revit's API: Autodesk.Revit.DB.FailureHandlingOptions, how a transaction handles its failures on commit.
namespace Autodesk.Revit.DB
{
    public class FailureHandlingOptions
    {
        private IFailuresPreprocessor _preprocessor;

        internal FailureHandlingOptions() { }

        internal IFailuresPreprocessor GetFailuresPreprocessor() => _preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { _preprocessor = preprocessor; return this; }

        /// <summary>Failures are not shown in dialogs here, so these options change nothing.</summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) => this;
        public FailureHandlingOptions SetForcedModalHandling(bool value) => this;

        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
    }
}
