/*
 * Wraps one IssueElement model for display. Category, FamilyType, ElementId, IsLinked and the
 * derived Source and Display text are read from the model on each get and raise no notifications.
 * Source has three cases: an in-model element gives a localized placeholder, a linked element
 * gives its file name, and a linked element with a blank name gives a localized unsaved-project
 * text. For example, ID 42, category "C" and type "F" display as "[42] C (F)  出所: …".
 */
using System.ComponentModel;

namespace QUANOVIO.IssueRecord.UI.ViewModels;

/// <summary>
/// 課題の構成要素 1 件のWPF表示用ViewModelです。
/// モデルのプロパティをバインディング対応の形で公開し、変更通知も担います。
/// </summary>
public class IssueElementViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Fixed at construction; the wrapper never replaces the model it reads from.
    /// </summary>
    private readonly QUANOVIO.IssueRecord.Models.IssueElement _model;
    private bool _isDeleted;

    /// <summary>
    /// 指定したモデルからViewModelを生成します。
    /// </summary>
    public IssueElementViewModel(QUANOVIO.IssueRecord.Models.IssueElement model)
    {
        _model = model;
    }

    /// <summary>保持しているモデル。</summary>
    public QUANOVIO.IssueRecord.Models.IssueElement Model => _model;

    /// <summary>削除済みフラグ。</summary>
    public bool IsDeleted
    {
        get => _isDeleted;
        set
        {
            // The event is raised only when the value actually changes.
            if (_isDeleted == value) return;
            _isDeleted = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDeleted)));
        }
    }

    /// <summary>プロパティ変更通知イベント。</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Revitカテゴリ名。</summary>
    public string Category    => Model.Category;
    /// <summary>Revitファミリー・タイプ名。</summary>
    public string FamilyType  => Model.FamilyType;
    /// <summary>RevitElementIdの表示用文字列。</summary>
    public string ElementId   => Model.ElementId.ToString();
    /// <summary>リンクモデル由来かどうか。</summary>
    public bool   IsLinked    => Model.IsLinked;

    /// <summary>
    /// 要素のRevit上での出所（所属ファイル名等）を返します。
    /// リンク要素の場合はリンクモデルのファイル名、それ以外はユーザー用語で代替表現を返します。
    /// </summary>
    public string Source =>
        !Model.IsLinked
            ? QUANOVIO.Shared.Lang.T("-（モデル内要素）", "- (Model Element)")
            : !string.IsNullOrWhiteSpace(Model.RevitFileName)
                ? Model.RevitFileName
                : QUANOVIO.Shared.Lang.T("リンクモデル（プロジェクト未保存）", "Linked Model (Project Not Saved)");

    /// <summary>Source のエイリアス。</summary>
    public string FileName => Source;

    /// <summary>要素IDと出所をまとめた短いテキスト。</summary>
    public string Display =>
        string.Format("[{0}] {1} ({2})  出所: {3}", Model.ElementId, Model.Category, Model.FamilyType, Source);
}
