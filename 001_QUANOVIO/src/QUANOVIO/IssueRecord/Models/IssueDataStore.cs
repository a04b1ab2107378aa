/*
 * Holds issue groups keyed by a document string; starts empty.
 */
namespace QUANOVIO.IssueRecord.Models;

public class IssueDataStore
{
    public Dictionary<string, List<IssueGroup>> DocumentGroups { get; set; } = new();
}
