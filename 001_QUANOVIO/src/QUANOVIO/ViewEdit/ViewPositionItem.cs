/*
 * Wraps one SavedViewPosition for a bound list. Its name can be edited, and its scale, rotation,
 * label offset and save time are turned into display strings. Setting Name writes through to the
 * wrapped position, and Refresh raises every display property again.
 */
using System.ComponentModel;
using QUANOVIO.Shared;

namespace QUANOVIO.ViewEdit;

// List model for a single saved position. Name is editable; all other fields display only.
public class ViewPositionItem : INotifyPropertyChanged
{
    private readonly SavedViewPosition m_pos;
    private string m_name;

    public SavedViewPosition Position { get { return m_pos; } }

    /// <summary>
    /// Updates both the local field and the wrapped position, so edits persist on the saved data.
    /// </summary>
    public string Name { get { return m_name; } set { m_name = value; Position.Name = value; Raise("Name"); } }

    public string ScaleText { get { return "1:" + Position.Scale; } }

    // Formats the stored viewport angle for display only.
    public string RotationText
    {
        get
        {
            // The stored integer is cast to ViewportRotation, and any value other than the two
            // quarter turns shows as None.
            switch ((Autodesk.Revit.DB.ViewportRotation)Position.Rotation)
            {
                case Autodesk.Revit.DB.ViewportRotation.Clockwise:
                    return ProjUnits.AngDeg(90, true) + "°";
                case Autodesk.Revit.DB.ViewportRotation.Counterclockwise:
                    return ProjUnits.AngDeg(-90, true) + "°";
                default:
                    return Lang.T("None", "ไม่มี");
            }
        }
    }

    public string LabelText
    {
        get
        {
            // Positions saved without label data show a dash instead of offsets.
            if (!Position.HasLabelData) return "—";
            return "(" + ProjUnits.Len(Position.LabelOffsetX, true) + ", " + ProjUnits.Len(Position.LabelOffsetY, true) + ")";
        }
    }

    /// <summary>
    /// HH gives a 24-hour clock, so no AM/PM marker appears.
    /// </summary>
    public string SavedAtText { get { return Position.SavedAt.ToString("yyyy-MM-dd HH:mm"); } }

    public ViewPositionItem(SavedViewPosition pos)
    {
        m_pos = pos;
        // Copied without raising a change, because no binding is attached yet.
        m_name = pos.Name;
    }

    // Refreshes all display bindings.
    public void Refresh()
    {
        Raise("Name");
        Raise("ScaleText");
        Raise("RotationText");
        Raise("LabelText");
        Raise("SavedAtText");
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void Raise(string name)
    {
        // Raises nothing when the item has no subscribers.
        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
    }
}
