namespace QUANOVIO.IssueRecord.Models;

public class IssueElement
{
    /// <summary>
    /// With IsLinked true, this id belongs to the linked model and LinkInstanceId names its host
    /// link instance.
    /// </summary>
    public long ElementId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string FamilyType { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// False = element thuộc active doc.
    /// </summary>
    public bool IsLinked { get; set; }

    /// <summary>
    /// ElementId của RevitLinkInstance (host doc).
    /// </summary>
    public long LinkInstanceId { get; set; }

    public string RevitFileName { get; set; } = string.Empty;
    public string RevitFilePath { get; set; } = string.Empty; // full path
    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime RecordedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Example: active element 42 gives "ACTIVE:42 | Walls | …".
    /// </summary>
    public override string ToString()
        => $"{(IsLinked ? "LINK" : "ACTIVE")}:{ElementId} | {Category} | {FamilyType}";
}
