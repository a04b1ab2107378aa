// Replacement for ACadSharp: the BLOCK entity that opens a block definition; holds its base point.
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp.Blocks;

public class Block : Entity
{
    public XYZ BasePoint { get; internal set; }
}
