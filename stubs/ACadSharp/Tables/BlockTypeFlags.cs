// Replacement for ACadSharp: the block flags of DXF group 70 that are read (external references).
using System;

namespace ACadSharp.Tables;

[Flags]
public enum BlockTypeFlags
{
    None = 0,
    XRef = 4,
    XRefOverlay = 8
}
