// Replacement for ACadSharp: horizontal justification of TEXT (DXF group 72).
namespace ACadSharp.Entities;

public enum TextHorizontalAlignment : short
{
    Left = 0,
    Center = 1,
    Right = 2,
    Aligned = 3,
    Middle = 4,
    Fit = 5
}
