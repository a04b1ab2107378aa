// Stand-in for Revit's API: Autodesk.Revit.DB.UnitUtils. Internal units are feet, square feet, cubic feet and radians.
namespace Autodesk.Revit.DB
{
    public static class UnitUtils
    {
        private const double Ft = 0.3048;

        /// <summary>How many of the unit make one internal unit.</summary>
        private static readonly Dictionary<ForgeTypeId, double> PerInternal = new Dictionary<ForgeTypeId, double>
        {
            [UnitTypeId.Feet] = 1.0,
            [UnitTypeId.FeetFractionalInches] = 1.0,
            [UnitTypeId.Inches] = 12.0,
            [UnitTypeId.FractionalInches] = 12.0,
            [UnitTypeId.UsSurveyFeet] = Ft * 3937.0 / 1200.0,
            [UnitTypeId.Millimeters] = Ft * 1000.0,
            [UnitTypeId.Centimeters] = Ft * 100.0,
            [UnitTypeId.Decimeters] = Ft * 10.0,
            [UnitTypeId.Meters] = Ft,
            [UnitTypeId.MetersCentimeters] = Ft,
            [UnitTypeId.SquareFeet] = 1.0,
            [UnitTypeId.SquareInches] = 144.0,
            [UnitTypeId.SquareMillimeters] = Ft * Ft * 1e6,
            [UnitTypeId.SquareCentimeters] = Ft * Ft * 1e4,
            [UnitTypeId.SquareMeters] = Ft * Ft,
            [UnitTypeId.CubicFeet] = 1.0,
            [UnitTypeId.CubicInches] = 1728.0,
            [UnitTypeId.CubicMillimeters] = Ft * Ft * Ft * 1e9,
            [UnitTypeId.CubicCentimeters] = Ft * Ft * Ft * 1e6,
            [UnitTypeId.CubicMeters] = Ft * Ft * Ft,
            [UnitTypeId.Liters] = Ft * Ft * Ft * 1e3,
            [UnitTypeId.Radians] = 1.0,
            [UnitTypeId.Degrees] = 180.0 / Math.PI,
            [UnitTypeId.Gradians] = 200.0 / Math.PI,
        };

        /// <summary>
        /// Only these five specs count as measurable here, so IsMeasurableSpec is false for specs
        /// Revit measures, such as mass or force.
        /// </summary>
        private static readonly HashSet<ForgeTypeId> Measurable = new HashSet<ForgeTypeId>
        {
            SpecTypeId.Length, SpecTypeId.Area, SpecTypeId.Volume, SpecTypeId.Angle, SpecTypeId.SectionDimension,
        };

        /// <summary>
        /// Any unit outside the table throws here, including units Revit converts.
        /// </summary>
        private static double Factor(ForgeTypeId unitTypeId) =>
            unitTypeId != null && PerInternal.TryGetValue(unitTypeId, out var f) ? f : throw new ArgumentException("Not a valid unit.", nameof(unitTypeId));

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);

        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => specTypeId != null && Measurable.Contains(specTypeId);

        internal static bool IsUnit(ForgeTypeId unitTypeId) => unitTypeId != null && PerInternal.ContainsKey(unitTypeId);
    }
}
