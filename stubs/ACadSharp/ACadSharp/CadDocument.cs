// Replacement for ACadSharp: a drawing as read from a file; its entities are the model space's.
using ACadSharp.Entities;
using ACadSharp.Tables.Collections;

namespace ACadSharp;

public class CadDocument
{
    internal const string ModelSpaceName = "*Model_Space";
    internal const string PaperSpaceName = "*Paper_Space";

    internal CadDocument()
    {
        BlockRecords.GetOrAdd(ModelSpaceName);
        BlockRecords.GetOrAdd(PaperSpaceName);
    }

    public CadHeader Header { get; } = new CadHeader();

    public BlockRecordsTable BlockRecords { get; } = new BlockRecordsTable();

    public CadObjectCollection<Entity> Entities => BlockRecords.GetOrAdd(ModelSpaceName).Entities;
}
