// Replacement for ACadSharp: drawing units, numbered as in $INSUNITS.
namespace ACadSharp.Types.Units;

public enum UnitsType : short
{
    Unitless = 0,
    Inches = 1,
    Feet = 2,
    Miles = 3,
    Millimeters = 4,
    Centimeters = 5,
    Meters = 6,
    Kilometers = 7,
    Mils = 9,
    Yards = 10,
    Nanometers = 12,
    Microns = 13,
    Decimeters = 14
}
