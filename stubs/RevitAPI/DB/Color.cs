// Stand-in for Revit's API: Autodesk.Revit.DB.Color, an RGB colour.
namespace Autodesk.Revit.DB
{
    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public bool IsValid { get; private set; } = true;

        /// <summary>The "no colour" value (e.g. an override that sets no colour).</summary>
        public static Color InvalidColorValue => new Color(0, 0, 0) { IsValid = false };
    }
}
