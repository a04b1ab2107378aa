using System.Collections.ObjectModel;
using System.Linq;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoSeparate;

// One output workset group: a named set of parameter-value (discipline) choices.
// Multiple values join (comma), so models added later can join an existing group.
public class OutputGroup : Notifier
{
    private bool m_exclude;
    private string m_name;
    private ObservableCollection<ValueItem> m_values = new ObservableCollection<ValueItem>();

    // True when this group is the Exclude target for multi-model exclusion.
    public bool IsExclude { get { return m_exclude; } set { m_exclude = value; } }
    /// <summary>
    /// The headline embeds the name, so DisplayText is raised with it.
    /// </summary>
    public string Name { get { return m_name; } set { m_name = value; Raise("Name"); Raise("DisplayText"); } }
    public ObservableCollection<ValueItem> Values { get { return m_values; } set { m_values = value; } }

    // Group-level headline as shown in the list.
    public string DisplayText { get { return ToString(); } }
    // Refreshes the display headline after the name is remapped.
    public void RaiseDisplay() { Raise("DisplayText"); }

    public override string ToString()
    {
        // An empty group shows a placeholder instead of "()".
        string vals = Values.Count == 0 ? Lang.T("(no value)", "(ไม่มีค่า)") : string.Join(", ", Values.Select(v => v.Value));
        // The Exclude headline leaves out Name, e.g. values A and B give "[X] Exclude, won't show
        // = (A, B)".
        return IsExclude ? "[X] " + Lang.T("Exclude, won't show", "ยกเว้น, จะไม่แสดง") + " = (" + vals + ")" : Name + " = (" + vals + ")";
    }
}
