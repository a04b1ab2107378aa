using System.ComponentModel;

namespace QUANOVIO.CompareModel;

/// <summary>One changed element of a compared file pair, as listed in the result grid.</summary>
public sealed class DiffRow : INotifyPropertyChanged
{
    private bool _isChecked = true;

    public event PropertyChangedEventHandler PropertyChanged;

    public string File { get; set; }
    public long Id { get; set; }
    public string Kind { get; set; }
    public string Category { get; set; }
    public string TypeA { get; set; }
    public string TypeB { get; set; }
    public string Detail { get; set; }
    public string PathA { get; set; }
    public string PathB { get; set; }
    public bool IsHost { get; set; }

    public bool IsChecked { get => _isChecked; set { _isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } }
}
