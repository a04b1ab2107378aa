/*
 * Converts lengths between feet and millimetres, and supplies a failure preprocessor that deletes
 * every warning-severity failure so a transaction can carry on without showing it.
 */
using Autodesk.Revit.DB;

namespace CheckBoxSelection;

static class UnitConverter
{
    /// <summary>
    /// 304.8 mm is exactly one international foot, so 2 ft converts to 609.6 mm and back.
    /// </summary>
    public const double MillimetersPerFoot = 304.8;

    public static double FeetToMillimeters(double feet) => feet * MillimetersPerFoot;
    public static double MillimetersToFeet(double millimeters) => millimeters / MillimetersPerFoot;
}

/// <summary>F6c: debug/noise warnings are deleted, never shown to the user.</summary>
internal class WarningDismisser : IFailuresPreprocessor
{
    public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
    {
        foreach (var f in a.GetFailureMessages())
            if (f.GetSeverity() == FailureSeverity.Warning)
                a.DeleteWarning(f);
        return FailureProcessingResult.Continue;
    }
}
