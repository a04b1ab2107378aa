// Replacement for ACadSharp: vertical justification of TEXT (DXF group 73, 74 on ATTDEF).
namespace ACadSharp.Entities;

public enum TextVerticalAlignmentType : short
{
    Baseline = 0,
    Bottom = 1,
    Middle = 2,
    Top = 3
}
