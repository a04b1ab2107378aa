// Replacement for ACadSharp: anything in a drawing that carries a handle.
namespace ACadSharp;

public abstract class CadObject
{
    public ulong Handle { get; internal set; }
}
