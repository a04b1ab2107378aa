/*
 * Holds one row of the pair grid: the A and B file paths, how they were paired, whether the row is
 * ticked and its result text. Each notifying setter raises PropertyChanged so a bound grid
 * refreshes. NameA, NameB, Display, CanCompare and State are all computed from the two paths on
 * each read.
 */
using System.ComponentModel;
using System.IO;

namespace QUANOVIO.CompareModel;

/// <summary>Two model files to compare (A: the checked file, B: the reference), as listed in the pair grid.</summary>
public sealed class FilePair : INotifyPropertyChanged
{
    private string _pathA;
    private string _pathB;
    private PairMatch _match;
    /// <summary>
    /// A new pair starts ticked.
    /// </summary>
    private bool _isChecked = true;
    private string _result;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// IsHost and Score are plain properties, so changing them raises no change notice.
    /// </summary>
    public bool IsHost { get; set; }
    public double Score { get; set; }

    /// <summary>
    /// Raising a change with a null name marks every property as changed, which refreshes the
    /// values computed from the paths.
    /// </summary>
    public string PathA { get => _pathA; set { _pathA = value; Changed(nameof(PathA)); Changed(null); } }
    public string PathB { get => _pathB; set { _pathB = value; Changed(nameof(PathB)); Changed(null); } }
    public PairMatch Match { get => _match; set { _match = value; Changed(nameof(Match)); Changed(nameof(MatchText)); } }
    public bool IsChecked { get => _isChecked; set { _isChecked = value; Changed(nameof(IsChecked)); } }
    public string Result { get => _result; set { _result = value; Changed(nameof(Result)); } }

    public string NameA => _pathA == null ? null : Path.GetFileName(_pathA);
    public string NameB => _pathB == null ? null : Path.GetFileName(_pathB);

    /// <summary>Both files are named and exist.</summary>
    public bool CanCompare => _pathA != null && _pathB != null && File.Exists(_pathA) && File.Exists(_pathB);

    /// <summary>
    /// Equal names show once ("a.rvt"), different names show as "a.rvt / b.rvt", and when one name
    /// is null the other is shown alone.
    /// </summary>
    public string Display => NameA == null || NameB == null || NameA == NameB ? NameA ?? NameB : NameA + " / " + NameB;

    public string MatchText => _match == PairMatch.None ? string.Empty : _match.ToString();

    /// <summary>Why the pair cannot be compared, or empty when it can.</summary>
    public string State => _pathA == null ? "No A file" : _pathB == null ? "No B file" : !CanCompare ? "File not found" : string.Empty;

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
