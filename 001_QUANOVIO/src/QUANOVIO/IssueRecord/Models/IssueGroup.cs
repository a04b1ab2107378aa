/*
 * Named, colored group of issue elements; each new group gets a fresh GUID string as Id and its
 * creation time.
 */
namespace QUANOVIO.IssueRecord.Models;

public class IssueGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string ColorHex { get; set; } = "#FF5722"; // Orange mặc định
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public List<IssueElement> Elements { get; set; } = new();

    /// <summary>
    /// Only a count of one reads "element"; zero or several read "elements".
    /// </summary>
    public override string ToString() => $"{Name} ({Elements.Count} {(Elements.Count == 1 ? "element" : "elements")})";
}
