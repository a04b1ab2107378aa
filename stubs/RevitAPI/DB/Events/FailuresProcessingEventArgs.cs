// Stand-in for Revit's API: Autodesk.Revit.DB.Events.FailuresProcessingEventArgs, a transaction's failures on commit.
namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : RevitAPIEventArgs
    {
        private readonly FailuresAccessor _accessor;

        internal FailuresProcessingEventArgs(FailuresAccessor accessor) { _accessor = accessor; }

        internal FailureProcessingResult? ProcessingResult { get; private set; }

        public FailuresAccessor GetFailuresAccessor() => _accessor;
        public void SetProcessingResult(FailureProcessingResult result) => ProcessingResult = result;
    }
}
