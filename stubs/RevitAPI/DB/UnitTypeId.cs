// Stand-in for Revit's API: Autodesk.Revit.DB.UnitTypeId, the units that UnitUtils converts between.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Only these length, area, volume and angle units exist here; Revit's UnitTypeId also covers
    /// many others, such as temperature and force units.
    /// </summary>
    public static class UnitTypeId
    {
        private static ForgeTypeId U(string name) => new ForgeTypeId("autodesk.unit.unit:" + name + "-1.0.1");

        public static ForgeTypeId Feet { get; } = U("feet");
        public static ForgeTypeId FeetFractionalInches { get; } = U("feetFractionalInches");
        public static ForgeTypeId Inches { get; } = U("inches");
        public static ForgeTypeId FractionalInches { get; } = U("fractionalInches");
        public static ForgeTypeId UsSurveyFeet { get; } = U("usSurveyFeet");
        public static ForgeTypeId Millimeters { get; } = U("millimeters");
        public static ForgeTypeId Centimeters { get; } = U("centimeters");
        public static ForgeTypeId Decimeters { get; } = U("decimeters");
        public static ForgeTypeId Meters { get; } = U("meters");
        public static ForgeTypeId MetersCentimeters { get; } = U("metersCentimeters");
        public static ForgeTypeId SquareFeet { get; } = U("squareFeet");
        public static ForgeTypeId SquareInches { get; } = U("squareInches");
        public static ForgeTypeId SquareMillimeters { get; } = U("squareMillimeters");
        public static ForgeTypeId SquareCentimeters { get; } = U("squareCentimeters");
        public static ForgeTypeId SquareMeters { get; } = U("squareMeters");
        public static ForgeTypeId CubicFeet { get; } = U("cubicFeet");
        public static ForgeTypeId CubicInches { get; } = U("cubicInches");
        public static ForgeTypeId CubicMillimeters { get; } = U("cubicMillimeters");
        public static ForgeTypeId CubicCentimeters { get; } = U("cubicCentimeters");
        public static ForgeTypeId CubicMeters { get; } = U("cubicMeters");
        public static ForgeTypeId Liters { get; } = U("liters");
        public static ForgeTypeId Radians { get; } = U("radians");
        public static ForgeTypeId Degrees { get; } = U("degrees");
        public static ForgeTypeId Gradians { get; } = U("gradians");
    }
}
