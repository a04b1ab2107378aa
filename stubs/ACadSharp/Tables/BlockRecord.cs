// Replacement for ACadSharp: a block (or model/paper space) with the entities it owns.
using ACadSharp.Blocks;
using ACadSharp.Entities;

namespace ACadSharp.Tables;

public class BlockRecord : TableEntry
{
    public CadObjectCollection<Entity> Entities { get; } = new CadObjectCollection<Entity>();
    public Block BlockEntity { get; } = new Block();
    public BlockTypeFlags Flags { get; internal set; }
}
