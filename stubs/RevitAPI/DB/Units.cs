// Stand-in for Revit's API: Autodesk.Revit.DB.Units, a document's display units per spec.
namespace Autodesk.Revit.DB
{
    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();

        public Units(UnitSystem unitSystem)
        {
            bool metric = unitSystem == UnitSystem.Metric;
            _options[SpecTypeId.Length] = new FormatOptions(metric ? UnitTypeId.Millimeters : UnitTypeId.FeetFractionalInches) { Accuracy = metric ? 1.0 : 1.0 / 256 };
            _options[SpecTypeId.SectionDimension] = new FormatOptions(metric ? UnitTypeId.Millimeters : UnitTypeId.FractionalInches) { Accuracy = metric ? 1.0 : 1.0 / 256 };
            _options[SpecTypeId.Area] = new FormatOptions(metric ? UnitTypeId.SquareMeters : UnitTypeId.SquareFeet) { Accuracy = 0.01 };
            _options[SpecTypeId.Volume] = new FormatOptions(metric ? UnitTypeId.CubicMeters : UnitTypeId.CubicFeet) { Accuracy = 0.01 };
            _options[SpecTypeId.Angle] = new FormatOptions(UnitTypeId.Degrees) { Accuracy = 0.01 };
        }

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            if (!UnitUtils.IsMeasurableSpec(specTypeId)) throw new ArgumentException("Not a measurable spec.", nameof(specTypeId));
            return new FormatOptions(_options[specTypeId]);
        }

        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options)
        {
            if (!UnitUtils.IsMeasurableSpec(specTypeId)) throw new ArgumentException("Not a measurable spec.", nameof(specTypeId));
            // Any options are kept here, even a unit that doesn't fit the spec (say degrees for
            // Length); Revit throws for those.
            _options[specTypeId] = new FormatOptions(options);
        }
    }
}
