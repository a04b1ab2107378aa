/*
 * Wraps one IssueGroup model for tree display and keeps an Elements collection with one
 * IssueElementViewModel per model element. Each Update or Remove method writes to the model first,
 * then raises PropertyChanged for every property derived from that change: Name with Summary,
 * Note, ElementCount with Summary, and ColorHex with ColorBrush. If model.Elements changes outside
 * RebuildElements or RemoveElement, Elements gets out of step until RebuildElements is called. The
 * expansion and selection flags live only in this wrapper, not in the model.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QUANOVIO.IssueRecord.UI.ViewModels;

/// <summary>
/// 課題グループ 1 件のWPF表示用ViewModelです。
/// モデルのプロパティをバインディング対応の形で公開し、変更通知も担います。
/// </summary>
public class IssueGroupViewModel : INotifyPropertyChanged
{
    private readonly QUANOVIO.IssueRecord.Models.IssueGroup _model;
    private bool _isExpanded;
    private bool _isSelected;
    private bool _isMultiSelected;
    /// <summary>
    /// This instance is never replaced; it is only cleared and refilled, so bindings to Elements
    /// stay attached.
    /// </summary>
    private readonly ObservableCollection<IssueElementViewModel> _elements;

    /// <summary>
    /// 指定したモデルからViewModelを生成し、構成要素も再構築します。
    /// </summary>
    public IssueGroupViewModel(QUANOVIO.IssueRecord.Models.IssueGroup model)
    {
        _model    = model;
        _elements = new ObservableCollection<IssueElementViewModel>();
        // One wrapper per model element, kept in model order.
        foreach (var ie in model.Elements)
            Elements.Add(new IssueElementViewModel(ie));
    }

    /// <summary>保持しているモデル。</summary>
    public QUANOVIO.IssueRecord.Models.IssueGroup Model => _model;

    /// <summary>グループID。</summary>
    public string Id        => _model.Id;
    /// <summary>グループ名。</summary>
    public string Name      => _model.Name;
    /// <summary>備考。</summary>
    public string Note      => _model.Note;
    /// <summary>作成日時の表示用文字列。</summary>
    public string CreatedAt => _model.CreatedAt.ToString("yyyy/MM/dd  HH:mm");
    /// <summary>構成要素数。</summary>
    public int    ElementCount => _model.Elements.Count;
    /// <summary>HEX形式の色文字列。</summary>
    public string ColorHex     => _model.ColorHex;

    /// <summary>HEX文字列からバインディング用のブラシを生成します。失敗時はOrangeRedを返します。</summary>
    public System.Windows.Media.Brush ColorBrush
    {
        // A new brush is built on every read, which is why UpdateColor raises a ColorBrush
        // notification so that bindings read it again.
        get
        {
            try
            {
                return new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_model.ColorHex));
            }
            catch { return System.Windows.Media.Brushes.OrangeRed; }
        }
    }

    /// <summary>名称・要素数・作成日時をまとめた短いサマリテキスト。</summary>
    public string Summary => string.Format(
        "{0}  ／  {1} 件  ／  {2}",
        _model.Name, _model.Elements.Count, _model.CreatedAt);

    /// <summary>展開後に表示する構成要素のViewModel一覧。</summary>
    public ObservableCollection<IssueElementViewModel> Elements => _elements;

    /// <summary>ツリー上での展開状態。</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        // Unlike IsDeleted on the element wrapper, these setters raise the event even when the
        // value is unchanged.
        set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
    }

    /// <summary>単一選択状態。</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    /// <summary>マルチ選択状態。</summary>
    public bool IsMultiSelected
    {
        get => _isMultiSelected;
        set { _isMultiSelected = value; OnPropertyChanged(nameof(IsMultiSelected)); }
    }

    /// <summary>モデルの名称を更新し、名称表示用プロパティの変更通知を発行します。</summary>
    public void UpdateName(string newName)
    {
        _model.Name = newName;
        OnPropertyChanged(nameof(Name));
        // Summary embeds the name, so it has to be re-read as well.
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>モデルの備考を更新し、備考表示用プロパティの変更通知を発行します。</summary>
    public void UpdateNote(string newNote)
    {
        // A null note is stored as empty; UpdateName does no such replacement.
        _model.Note = newNote ?? string.Empty;
        OnPropertyChanged(nameof(Note));
    }

    /// <summary>モデルから要素ViewModelを再構築し、構成要素の変更通知を発行します。</summary>
    public void RebuildElements()
    {
        // The existing wrappers are discarded, so any IsDeleted flags set on them are lost and the
        // new ones start as false.
        Elements.Clear();
        foreach (var ie in _model.Elements)
            Elements.Add(new IssueElementViewModel(ie));
        NotifyElementCountChanged();
    }

    /// <summary>指定した要素ViewModelをモデルと一覧の両方から除去します。</summary>
    public void RemoveElement(IssueElementViewModel evm)
    {
        if (evm == null) return;
        // The model is updated first; if evm is not in Elements, the collection's Remove just
        // returns false, and the notifications are still raised.
        _model.Elements.Remove(evm.Model);
        Elements.Remove(evm);
        NotifyElementCountChanged();
    }

    /// <summary>モデル側の要素数と、表示プロパティの変更通知を発行します。</summary>
    public void NotifyElementCountChanged()
    {
        OnPropertyChanged(nameof(ElementCount));
        // Both derive from model.Elements.Count; for example, name "A" with 3 elements gives a
        // Summary of "A  ／  3 件  ／  " followed by the default CreatedAt text.
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>
    /// 色(HEX)を既存グループへ反映し、色に紐づく表示を再描画させます。
    /// </summary>
    public void UpdateColor(string hex)
    {
        _model.ColorHex = hex;
        OnPropertyChanged(nameof(ColorHex));
        // ColorBrush is derived from ColorHex, so both must be re-read.
        OnPropertyChanged(nameof(ColorBrush));
    }

    /// <summary>プロパティ変更通知イベント。</summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>プロパティ変更通知を発行します。</summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
