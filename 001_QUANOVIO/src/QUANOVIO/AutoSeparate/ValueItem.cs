namespace QUANOVIO.AutoSeparate;

using QUANOVIO.Shared;

// Checkable parameter value: one split target with its element counts; LinkOnly when no host copy.
public class ValueItem : Notifier
{
    private bool m_selected;
    private string m_value;
    private int m_count;
    private int m_hostCount;
    private string m_group;

    /// <summary>
    /// Setting the same value returns early, so re-checking raises no change notice.
    /// </summary>
    public bool Selected { get { return m_selected; } set { if (m_selected == value) return; m_selected = value; Raise("Selected"); } }
    public string Value { get { return m_value; } set { m_value = value; } }
    // Discipline group this value belongs to; empty means unassigned.
    public string GroupName { get { return m_group; } set { m_group = value; Raise("GroupName"); Raise("GroupText"); } }
    /// <summary>
    /// A null or empty group shows the unassigned label.
    /// </summary>
    public string GroupText { get { return string.IsNullOrEmpty(m_group) ? Lang.T("(unassigned)", "(ยังไม่จัดกลุ่ม)") : "[Group " + m_group; } }
    // Elements carrying this value across host + links.
    public int Count { get { return m_count; } set { m_count = value; } }
    // Elements carrying this value in the open host only; 0 means link-only.
    public int HostCount { get { return m_hostCount; } set { m_hostCount = value; } }
    // True when no copy exists in the open host model (would split to empty).
    public bool LinkOnly { get { return HostCount == 0; } }
    /// <summary>
    /// Link-only values are flagged in the list because splitting them would give nothing in the
    /// open host.
    /// </summary>
    public string Display { get { return LinkOnly ? Value + "  (" + Count + ", " + Lang.T("link only", "ลิงก์อย่างเดียว") + ")" : Value + "  (" + Count + ")"; } }
    public override string ToString() { return Value; }
}
