using System.ComponentModel;
using Autodesk.Revit.DB;

namespace QUANOVIO;

/// <summary>
/// A row of SelectionWindow: an element and whether it is ticked.
/// </summary>
public class CheckableItem : INotifyPropertyChanged
{
    private bool isChecked;

    public ElementId Id { get; set; }
    public string Name { get; set; }

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            if (isChecked == value) return;
            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
