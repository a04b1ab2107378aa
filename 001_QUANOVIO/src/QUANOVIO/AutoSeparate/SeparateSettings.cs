using System.Collections.Generic;

namespace QUANOVIO.AutoSeparate;

// All user choices for a separate run.
public class SeparateSettings
{
    private ExistingFileMode m_mode;
    private string m_folder;
    private string m_name;
    private bool m_isBip;
    private int m_bip;
    private List<OutputGroup> m_groups;
    /// <summary>
    /// This is the only option that starts on; all other flags start off.
    /// </summary>
    private bool m_purge = true;       // remove exported elements from host after each export
    private bool m_excludeUnassigned;  // also move elements whose value is not in any group
    /// <summary>
    /// Uses the default string comparer, so values differing only in case count as separate.
    /// </summary>
    private HashSet<string> m_assigned = new HashSet<string>(); // values owned by any group
    private bool m_dropLinks;           // after split, drop links that produced no workset
    private bool m_useExclude;          // drop the chosen values instead of grouping
    /// <summary>
    /// The exclude filter has its own parameter fields, so it can use a different parameter than
    /// the split.
    /// </summary>
    private string m_excludeName;
    private bool m_excludeBip;
    private int m_excludeBipId;
    private HashSet<string> m_exclude = new HashSet<string>();
    private bool m_separateLinks;  // also split links, scoped to the user's filter
    private bool m_excludeOnly;    // strip matched elements only from the open host; no per-value split
    private bool m_inPlace;        // true = strip matches where they sit (link kept); false = move to host only

    public ExistingFileMode FileMode { get { return m_mode; } set { m_mode = value; } }
    public string OutputFolder { get { return m_folder; } set { m_folder = value; } }
    public string ParamName { get { return m_name; } set { m_name = value; } }
    public bool ParamIsBuiltIn { get { return m_isBip; } set { m_isBip = value; } }
    public int ParamBip { get { return m_bip; } set { m_bip = value; } }
    /// <summary>
    /// Groups starts null, unlike the two value sets, which start empty.
    /// </summary>
    public List<OutputGroup> Groups { get { return m_groups; } set { m_groups = value; } }
    public bool PurgeOnSeparate { get { return m_purge; } set { m_purge = value; } }
    public bool ExcludeUnassigned { get { return m_excludeUnassigned; } set { m_excludeUnassigned = value; } }
    public HashSet<string> AssignedValues { get { return m_assigned; } set { m_assigned = value; } }
    public bool DropLinks { get { return m_dropLinks; } set { m_dropLinks = value; } }
    public bool UseExclude { get { return m_useExclude; } set { m_useExclude = value; } }
    public string ExcludeParamName { get { return m_excludeName; } set { m_excludeName = value; } }
    public bool ExcludeParamIsBuiltIn { get { return m_excludeBip; } set { m_excludeBip = value; } }
    public int ExcludeParamBip { get { return m_excludeBipId; } set { m_excludeBipId = value; } }
    public HashSet<string> ExcludeValues { get { return m_exclude; } set { m_exclude = value; } }
    public bool SeparateLinks { get { return m_separateLinks; } set { m_separateLinks = value; } }
    public bool ExcludeOnly { get { return m_excludeOnly; } set { m_excludeOnly = value; } }
    public bool InPlace { get { return m_inPlace; } set { m_inPlace = value; } }
}
