// Stand-in for Revit's API: Autodesk.Revit.DB.UnitFormatUtils, values shown and read in a document's display units.
// Numbers are written with the invariant culture, rounded to the format's accuracy, without unit symbols.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public static class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            if (!UnitUtils.IsMeasurableSpec(specTypeId)) return value.ToString(CultureInfo.InvariantCulture);
            var fo = units.GetFormatOptions(specTypeId);
            double shown = UnitUtils.ConvertFromInternalUnits(value, fo.GetUnitTypeId());
            if (fo.Accuracy > 0) shown = Math.Round(shown / fo.Accuracy) * fo.Accuracy;
            return Math.Round(shown, 9).ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            if (!double.TryParse(stringToParse?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var shown)) return false;
            value = UnitUtils.IsMeasurableSpec(specTypeId)
                ? UnitUtils.ConvertToInternalUnits(shown, units.GetFormatOptions(specTypeId).GetUnitTypeId())
                : shown;
            return true;
        }
    }
}
