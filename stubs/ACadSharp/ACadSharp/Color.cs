// Replacement for ACadSharp: an AutoCAD Color Index (ACI); 0 means ByBlock and 256 ByLayer.
namespace ACadSharp;

public readonly struct Color
{
    public Color(short index)
    {
        Index = index;
    }

    public short Index { get; }
    public bool IsByLayer => Index == 256;
    public bool IsByBlock => Index == 0;
}
