using QUANOVIO.Shared;

namespace QUANOVIO.AutoSeparate;

// Parameter choice for the split: name plus its identity and origin.
public class ParamChoice
{
    private string m_name;
    private bool m_isBip;
    private int m_bip;
    private string m_cats;

    public string Name { get { return m_name; } set { m_name = value; } }
    public bool IsBuiltIn { get { return m_isBip; } set { m_isBip = value; } }
    public int BuiltInParameterId { get { return m_bip; } set { m_bip = value; } }

    // Comma-joined category names for project parameters.
    public string CategoriesText { get { return m_cats; } set { m_cats = value; } }
    // Display name, annotated with categories for project parameters.
    public string Display
    {
        // A null or empty CategoriesText shows the bare name, as built-in parameters do.
        get { return string.IsNullOrEmpty(CategoriesText) ? Name : Name + " (" + CategoriesText; }
    }
    /// <summary>
    /// ToString gives the bare Name without categories.
    /// </summary>
    public override string ToString() { return Name; }
}
