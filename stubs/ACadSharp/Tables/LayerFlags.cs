// Replacement for ACadSharp: the layer flags of DXF group 70.
using System;

namespace ACadSharp.Tables;

[Flags]
public enum LayerFlags
{
    None = 0,
    Frozen = 1
}
