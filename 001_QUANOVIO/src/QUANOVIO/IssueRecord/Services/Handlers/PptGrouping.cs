namespace QUANOVIO.IssueRecord.Services.Handlers
{
    /// <summary>
    /// How ExportPptHandler lays groups out on slides. The values follow the order of the grouping
    /// choices in the export dialog: one slide per group, one slide for a representative element,
    /// or one slide per element.
    /// </summary>
    public enum PptGrouping
    {
        Group,
        Representative,
        Each
    }
}
