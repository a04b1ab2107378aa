// Replacement for ACadSharp: the drawing's block records, found by name regardless of case.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ACadSharp.Tables.Collections;

/// <summary>
/// This table offers no public lookup or Add, unlike ACadSharp's, which has an indexer, TryGetValue
/// and Add.
/// </summary>
public class BlockRecordsTable : IEnumerable<BlockRecord>
{
    private readonly List<BlockRecord> records = new List<BlockRecord>();
    private readonly Dictionary<string, BlockRecord> byName = new Dictionary<string, BlockRecord>(StringComparer.OrdinalIgnoreCase);

    internal BlockRecord Find(string name) => name != null && byName.TryGetValue(name, out BlockRecord record) ? record : null;

    internal BlockRecord GetOrAdd(string name)
    {
        BlockRecord record = Find(name);
        if (record == null)
        {
            record = new BlockRecord { Name = name };
            records.Add(record);
            byName[name] = record;
        }
        return record;
    }

    public IEnumerator<BlockRecord> GetEnumerator() => records.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
