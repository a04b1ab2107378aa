using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using QUANOVIO.FilterCopy.Models;

namespace QUANOVIO.FilterCopy.ViewModels
{
    /// <summary>
    /// A saved set of the library, with one row per filter it holds.
    /// </summary>
    public class FilterSetVm
    {
        public FilterSetVm(FilterSet data)
        {
            Data = data;
            FilterItems = new ObservableCollection<FilterItemVm>((data.Filters ?? new()).Select(f => new FilterItemVm(f)));
        }

        public FilterSet Data { get; }
        public string Id => Data.Id;
        public ObservableCollection<FilterItemVm> FilterItems { get; }

        public override string ToString() => Data.ToString();
    }

    /// <summary>
    /// A filter row that can be ticked.
    /// </summary>
    public class FilterItemVm : INotifyPropertyChanged
    {
        private bool _isSelected;

        public FilterItemVm(SavedFilter data) => Data = data;

        public SavedFilter Data { get; }
        public string Name => Data.FilterName;

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// A view of the target document that can be ticked.
    /// </summary>
    public class ViewItemVm : INotifyPropertyChanged
    {
        private bool _isSelected;

        public ViewItemVm(string label, ElementId id, ViewType viewType)
        {
            Label = label;
            Id = id;
            ViewType = viewType;
        }

        public string Label { get; }
        public ElementId Id { get; }
        public ViewType ViewType { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
