/*
 * Row model for one Revit view in the find list. It holds the view and its id, text columns such
 * as name, category, scale, level, phase, template and sheet, and free-form parameter values.
 * Every text setter turns null into an empty string and raises PropertyChanged, so readers of
 * these properties never get null.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;
using QUANOVIO.DrawViewLegend;
using QUANOVIO.Shared;

namespace QUANOVIO.FindView
{
    // ── 视图条目（ViewModel）──────────────────────────
    public class ViewItem : INotifyPropertyChanged
    {
        /// <summary>
        /// All text fields start as empty strings, so a new item never returns null even before any
        /// setter runs.
        /// </summary>
        private string _name       = string.Empty;
        private string _category   = string.Empty;
        private string _viewType   = string.Empty;
        private string _scale      = string.Empty;
        private string _level      = string.Empty;
        private string _phase      = string.Empty;
        private string _viewTemplate = string.Empty;
        private string _sheetNumber = string.Empty;
        private string _sheetName   = string.Empty;
        private string _discipline  = string.Empty;

        /// <summary>
        /// Id and RevitView are plain properties that raise no change events.
        /// </summary>
        public ElementId Id { get; set; }
        public View RevitView { get; set; }

        public string Name
        {
            get => _name;
            // Example: setting Name to null stores "" and still raises the event.
            set { _name = value ?? string.Empty; OnPropertyChanged(Shared.Lang.C("PropName")); }
        }
        public string Category
        {
            get => _category;
            set { _category = value ?? string.Empty; OnPropertyChanged(Shared.Lang.C("PropCategory")); }
        }
        public string ViewTypeName
        {
            get => _viewType;
            set { _viewType = value ?? string.Empty; OnPropertyChanged(Shared.Lang.C("PropViewType")); }
        }
        public string Scale
        {
            get => _scale;
            set { _scale = value ?? string.Empty; OnPropertyChanged(Shared.Lang.C("PropScale")); }
        }
        public string Level
        {
            get => _level;
            set { _level = value ?? string.Empty; OnPropertyChanged(Shared.Lang.C("PropLevel")); }
        }
        public string Phase
        {
            get => _phase;
            set { _phase = value ?? string.Empty; OnPropertyChanged(Shared.Lang.C("PropPhase")); }
        }
        public string ViewTemplate
        {
            get => _viewTemplate;
            set { _viewTemplate = value ?? string.Empty; OnPropertyChanged(Shared.Lang.C("PropViewTemplate")); }
        }
        public string SheetNumber
        {
            get => _sheetNumber;
            set { _sheetNumber = value ?? string.Empty; OnPropertyChanged(Shared.Lang.C("PropSheetNumber")); }
        }
        public string SheetName
        {
            get => _sheetName;
            set { _sheetName = value ?? string.Empty; OnPropertyChanged(Shared.Lang.C("PropSheetName")); }
        }
        public string Discipline
        {
            get => _discipline;
            set { _discipline = value ?? string.Empty; OnPropertyChanged(Shared.Lang.C("PropDiscipline")); }
        }

        // 动态参数列数据（呈现模式参数列）
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();
        /// <summary>
        /// Returns the same dictionary for the item's whole life. Adding or changing entries raises
        /// no PropertyChanged, so bindings are not told of those changes. Its keys are the
        /// parameter names that the two ViewParameter converters look up.
        /// </summary>
        public Dictionary<string, string> Parameters => _parameters;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event with whatever name the caller passes; the setters here pass names taken
        /// from Lang.C.
        /// </summary>
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
