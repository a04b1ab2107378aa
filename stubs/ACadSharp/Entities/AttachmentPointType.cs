// Replacement for ACadSharp: the attachment point of MTEXT (DXF group 71).
namespace ACadSharp.Entities;

public enum AttachmentPointType : short
{
    TopLeft = 1,
    TopCenter = 2,
    TopRight = 3,
    MiddleLeft = 4,
    MiddleCenter = 5,
    MiddleRight = 6,
    BottomLeft = 7,
    BottomCenter = 8,
    BottomRight = 9
}
