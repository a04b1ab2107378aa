/*
 * Holds one CAD layer row for a WPF list: the CAD file and layer it belongs to, whether it is
 * linked or imported, its colors, and the visibility, halftone and override state read from the
 * active view. IsVisible, IsHalftone and OverrideSummary raise PropertyChanged for themselves and
 * for the read-only display properties computed from them, so bound text and brushes refresh when
 * they change. The other properties are set once when CadLayerReader builds the row. Display texts
 * and brushes are computed again on each read.
 */
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.CADOnOff
{
    // ============================================================
    //  CadLayerItem

    public class CadLayerItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Starts false, so a new item reads as hidden until IsVisible is assigned.
        /// </summary>
        private bool   _visible;
        /// <summary>
        /// Starts empty, so the color properties fall back to their defaults until a list is
        /// assigned.
        /// </summary>
        private List<System.Windows.Media.SolidColorBrush> _colorBrushes = new System.Collections.Generic.List<System.Windows.Media.SolidColorBrush>();

        public string CadFileName   { get; set; } = "";
        public string LayerName     { get; set; } = "";
        public string Name => LayerName;
        /// <summary>
        /// Returns the same link-type text as LinkTypeText, so it follows IsLinked.
        /// </summary>
        public string TypeKey => LinkTypeText;
        /// <summary>
        /// CadLayerReader fills this with the layer's subcategory id and ParentCategoryId with the
        /// CAD file's category id.
        /// </summary>
        public ElementId? CategoryId { get; set; }
        public ElementId? ParentCategoryId { get; set; }
        public bool IsLinked  { get; set; }
        public bool IsImported => !IsLinked;

        /// <summary>
        /// These labels are fixed Japanese texts and are not passed through Lang.T.
        /// </summary>
        public string LinkTypeText  => IsLinked
            ? "接続"
            : "インポート";

        /// <summary>
        /// A new brush is created on each read: blue for linked files, grey for imported ones.
        /// </summary>
        public System.Windows.Media.Brush LinkTypeBrush => IsLinked
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(70, 130, 210))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 150, 150));

        // ColorBrushes（元の色・オーバーライド色）
        public System.Collections.Generic.List<System.Windows.Media.SolidColorBrush> ColorBrushes
        {
            get => _colorBrushes;
            set => _colorBrushes = value;
        }

        /// <summary>
        /// Uses only the first brush, which the reader fills with the layer's own line color, e.g.
        /// "128,0,0"; an empty list shows 不明.
        /// </summary>
        public string ColorRgbText => ColorBrushes.Count > 0
            ? $"{ColorBrushes[0].Color.R},{ColorBrushes[0].Color.G},{ColorBrushes[0].Color.B}"
            : "不明";

        /// <summary>
        /// Falls back to a black brush when no color was read.
        /// </summary>
        public System.Windows.Media.SolidColorBrush ColorBrush =>
            ColorBrushes.Count > 0 ? ColorBrushes[0]
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);

        /// <summary>
        /// Lists every brush, e.g. "#255,255,255  /  #128,0,0" when the reader added a differing
        /// override color as the second entry.
        /// </summary>
        public string ColorTooltip => ColorBrushes.Count > 0
            ? string.Join("  /  ", ColorBrushes.Select(d => $"#{d.Color.R},{d.Color.G},{d.Color.B}"))
            : "";

        // ---- 表示ON/OFF -------------------------------------------------

        public bool IsVisible
        {
            get => _visible;
            set
            {
                // Equal values return early, so no change events fire for a no-op set.
                if (_visible == value) return;
                _visible = value;
                OnPropertyChanged(nameof(IsVisible));
                // The dependent properties have no setters, so they are notified here for bindings
                // to re-read them.
                OnPropertyChanged(nameof(VisibilityText));
                OnPropertyChanged(nameof(VisibilityForeground));
            }
        }

        public string VisibilityText => IsVisible
            ? Lang.T("表示", "Visible")
            : Lang.T("非表示", "Hidden");

        /// <summary>
        /// Green for visible, red for hidden.
        /// </summary>
        public System.Windows.Media.Brush VisibilityForeground => IsVisible
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 160, 30))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 40, 40));

        // ---- 半調表示状態 -----------------------------------------------

        // 半調表示状態（OverrideGraphicSettings.Halftone から取得）
        private bool _isHalftone = false;
        /// <summary>
        /// The reader sets this from the ImportInstance's overrides, so every layer of one CAD file
        /// gets the same value.
        /// </summary>
        public bool IsHalftone
        {
            get => _isHalftone;
            set
            {
                if (_isHalftone == value) return;
                _isHalftone = value;
                OnPropertyChanged(nameof(IsHalftone));
                OnPropertyChanged(nameof(HalftoneText));
                OnPropertyChanged(nameof(HalftoneForeground));
            }
        }

        public string HalftoneText => IsHalftone
            ? "半調有効"
            : "半調なし";

        public System.Windows.Media.Brush HalftoneForeground => IsHalftone
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(123, 31, 162))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(187, 187, 187));

        // ---- オーバーライド情報 -----------------------------------------

        private string _overrideSummary = "";
        /// <summary>オーバーライド設定のサマリー文字列（例: "Color:128,0,0, Weight:5"）</summary>
        public string OverrideSummary
        {
            get => _overrideSummary;
            // Null is stored as empty so HasOverride stays well defined; both notifications fire
            // on every set, even when the text is unchanged.
            set { _overrideSummary = value ?? ""; OnPropertyChanged(nameof(OverrideSummary)); OnPropertyChanged(nameof(HasOverride)); }
        }
        /// <summary>
        /// An empty summary means no override parts were found or reading the overrides failed.
        /// </summary>
        public bool HasOverride => !string.IsNullOrEmpty(_overrideSummary);

        // 上書き設定の詳細
        /// <summary>線色オーバーライドが設定されているか</summary>
        public bool HasOverrideColor { get; set; }
        /// <summary>線色の赤</summary>
        public byte OvColorR { get; set; }
        /// <summary>線色の緑</summary>
        public byte OvColorG { get; set; }
        /// <summary>線色の青</summary>
        public byte OvColorB { get; set; }

        /// <summary>線パターンオーバーライドが設定されているか</summary>
        public bool HasOverridePattern { get; set; }
        /// <summary>線パターンのElementId（InvalidElementId はパターンなし）</summary>
        public ElementId OvPatternId { get; set; } = ElementId.InvalidElementId;

        // ---- INotifyPropertyChanged ------------------------------------

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
