// Stand-in for Revit's API: Autodesk.Revit.DB.IFailuresPreprocessor, called with a transaction's failures before Revit handles them.
namespace Autodesk.Revit.DB
{
    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }
}
