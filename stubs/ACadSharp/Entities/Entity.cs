// Replacement for ACadSharp: a drawn object with its colour and layer.
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

public abstract class Entity : CadObject
{
    public Color Color { get; internal set; } = new Color(256);

    public Layer Layer { get; internal set; }

    public BoundingBox GetBoundingBox() => BoundingBox.FromPoints(ExtentPoints(0));

    /// <summary>Points whose box is the entity's extent; depth counts the block inserts passed through.</summary>
    internal virtual IEnumerable<XYZ> ExtentPoints(int depth) => Enumerable.Empty<XYZ>();
}
