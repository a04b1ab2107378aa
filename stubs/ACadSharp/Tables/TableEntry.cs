// Replacement for ACadSharp: a named entry of a drawing table (layers, block records).
namespace ACadSharp.Tables;

public abstract class TableEntry : CadObject
{
    public string Name { get; internal set; }
}
