// Replacement for ACadSharp: an INSERT (block reference); Rotation in radians. Attributes are not read.
using System;
using System.Collections.Generic;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

public class Insert : Entity
{
    public BlockRecord Block { get; internal set; }
    public XYZ InsertPoint { get; internal set; }
    public double Rotation { get; internal set; }
    public double XScale { get; internal set; } = 1;
    public double YScale { get; internal set; } = 1;
    public double ZScale { get; internal set; } = 1;

    /// <summary>The block's extent points moved from the base point to the insert: scaled, rotated, then placed.</summary>
    internal override IEnumerable<XYZ> ExtentPoints(int depth)
    {
        if (Block == null || depth > 16)
        {
            yield break;
        }
        XYZ basePoint = Block.BlockEntity.BasePoint;
        double cos = Math.Cos(Rotation), sin = Math.Sin(Rotation);
        foreach (Entity entity in Block.Entities)
        {
            if (entity is AttributeDefinition)
            {
                continue;
            }
            foreach (XYZ p in entity.ExtentPoints(depth + 1))
            {
                double x = (p.X - basePoint.X) * XScale, y = (p.Y - basePoint.Y) * YScale, z = (p.Z - basePoint.Z) * ZScale;
                yield return new XYZ(InsertPoint.X + x * cos - y * sin, InsertPoint.Y + x * sin + y * cos, InsertPoint.Z + z);
            }
        }
    }
}
