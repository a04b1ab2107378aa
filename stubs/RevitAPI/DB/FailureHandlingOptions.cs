// Stand-in for Revit's API: Autodesk.Revit.DB.FailureHandlingOptions, how a transaction handles its failures on commit.
namespace Autodesk.Revit.DB
{
    public class FailureHandlingOptions
    {
        private IFailuresPreprocessor _preprocessor;
        private bool _clearAfterRollback;
        private bool _forcedModalHandling = true;

        internal FailureHandlingOptions() { }

        public IFailuresPreprocessor GetFailuresPreprocessor() => _preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { _preprocessor = preprocessor; return this; }
        public bool GetClearAfterRollback() => _clearAfterRollback;
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { _clearAfterRollback = clearAfterRollback; return this; }
        public bool GetForcedModalHandling() => _forcedModalHandling;
        public FailureHandlingOptions SetForcedModalHandling(bool value) { _forcedModalHandling = value; return this; }

        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
    }
}
