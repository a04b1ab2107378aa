/*
 * Describes one level of a multi-level sort: whether it is on, which column it sorts by, its
 * direction and its rank, with text labels for display. SortLevel keeps a single direction field
 * behind Direction, IsAscending and DirectionLabel, so setting either writable property raises
 * change events for all three. SortColumnItem pairs a property name with display text, and All
 * lists the nine columns a level can choose from.
 */
using System.Collections.Generic;
using System.ComponentModel;
using QUANOVIO.Shared;

namespace QUANOVIO.FindView
{
    /// <summary>
    /// 排序级别（一级排序条件）
    /// </summary>
    public class SortLevel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Defaults: not enabled, no column, Ascending direction (the enum's zero value) and
        /// priority 0.
        /// </summary>
        private bool _isEnabled;
        private SortColumnItem _selectedColumn;
        private ListSortDirection _direction;
        private int _priority;

        /// <summary>
        /// Priority raises no change event, and neither does PriorityLabel, which is computed from
        /// it, so bindings are not told when the rank changes.
        /// </summary>
        public int Priority { get => _priority; set => _priority = value; }

        /// <summary>
        /// A plain auto property with no change event; nothing in this file reads it.
        /// </summary>
        public string Description { get; set; }

        /// <summary>显示序号</summary>
        public string PriorityLabel => Lang.T($"{Priority}{Lang.C("ConverterOrdinalSuffix")}", $"{Lang.C("ConverterOrdinalPrefix")}{Priority}");
        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; OnPropertyChanged(Shared.Lang.C("PropIsEnabled")); }
        }
        public SortColumnItem SelectedColumn
        {
            get => _selectedColumn;
            set { _selectedColumn = value; OnPropertyChanged(Shared.Lang.C("PropSelectedColumn")); }
        }
        public ListSortDirection Direction
        {
            get => _direction;
            set
            {
                _direction = value;
                // IsAscending and DirectionLabel are both read from _direction, so their bindings
                // refresh only through these extra events.
                OnPropertyChanged(Shared.Lang.C("PropDirection"));
                OnPropertyChanged(Shared.Lang.C("PropIsAscending"));
                OnPropertyChanged(Shared.Lang.C("PropDirectionLabel"));
            }
        }
        public bool IsAscending
        {
            get => _direction == ListSortDirection.Ascending;
            // Goes through Direction rather than _direction so the three change events fire; true
            // maps to Ascending and false to Descending.
            set => Direction = value
                ? ListSortDirection.Ascending
                : ListSortDirection.Descending;
        }
        /// <summary>
        /// Example: Descending gives the text Lang.T builds from the ConverterSortDescending and
        /// HighToLow strings.
        /// </summary>
        public string DirectionLabel => _direction == ListSortDirection.Ascending
            ? Lang.T(Shared.Lang.C("SortAscending"), Shared.Lang.C("LowToHigh"))
            : Lang.T(Shared.Lang.C("ConverterSortDescending"), Shared.Lang.C("HighToLow"));
    }

    /// <summary>
    /// 排序可选项描述
    /// </summary>
    public class SortColumnItem
    {
        public string PropertyName { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Returning DisplayName lets lists and combo boxes show the label without an item
        /// template.
        /// </summary>
        public override string ToString() => DisplayName;

        /// <summary>
        /// Built once when SortColumnItem is first used, so the DisplayName texts are computed at
        /// that moment and not again afterwards.
        /// </summary>
        public static IReadOnlyList<SortColumnItem> All { get; } = new List<SortColumnItem>
        {
            new SortColumnItem { PropertyName = Shared.Lang.C("PropName")        , DisplayName = Lang.T(Shared.Lang.C("ColName")        , Shared.Lang.C("PropName")         ) },
            new SortColumnItem { PropertyName = Shared.Lang.C("PropCategory")    , DisplayName = Lang.T(Shared.Lang.C("ColCategory")    , Shared.Lang.C("PropCategory")     ) },
            new SortColumnItem { PropertyName = Shared.Lang.C("PropDiscipline")  , DisplayName = Lang.T(Shared.Lang.C("ColViewType")    , Shared.Lang.C("PropDiscipline")   ) },
            new SortColumnItem { PropertyName = Shared.Lang.C("PropScale")       , DisplayName = Lang.T(Shared.Lang.C("LabelScale")     , Shared.Lang.C("PropScale")        ) },
            new SortColumnItem { PropertyName = Shared.Lang.C("PropLevel")       , DisplayName = Lang.T(Shared.Lang.C("ColLevel")       , Shared.Lang.C("PropLevel")        ) },
            new SortColumnItem { PropertyName = Shared.Lang.C("PropPhase")       , DisplayName = Lang.T(Shared.Lang.C("ColPhase")       , Shared.Lang.C("PropPhase")        ) },
            new SortColumnItem { PropertyName = Shared.Lang.C("PropViewTemplate"), DisplayName = Lang.T(Shared.Lang.C("ColViewTemplate"), Shared.Lang.C("PropViewTemplate") ) },
            new SortColumnItem { PropertyName = Shared.Lang.C("PropSheetNumber") , DisplayName = Lang.T(Shared.Lang.C("ColSheetNumber") , Shared.Lang.C("PropSheetNumber")  ) },
            new SortColumnItem { PropertyName = Shared.Lang.C("PropSheetName")   , DisplayName = Lang.T(Shared.Lang.C("ColSheetName")   , Shared.Lang.C("PropSheetName")    ) },
        };
    }
}
