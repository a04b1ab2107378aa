// Replacement for ACadSharp: a layer; a negative colour in the file means the layer is off.
namespace ACadSharp.Tables;

public class Layer : TableEntry
{
    public Color Color { get; internal set; } = new Color(7);
    public bool IsOn { get; internal set; } = true;
    public LayerFlags Flags { get; internal set; }
}
