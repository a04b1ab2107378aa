using System.ComponentModel;
using Autodesk.Revit.DB;

namespace QUANOVIO.CopyGrid
{
    /// <summary>
    /// A grid of the source file; IsSelected raises a change so that the counts follow it.
    /// </summary>
    public class GridItem : INotifyPropertyChanged
    {
        private bool isSelected;

        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public string CurveType { get; set; }
        public string BubbleInfo { get; set; }

        public bool IsSelected
        {
            get => isSelected;
            set { if (isSelected == value) return; isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// A level of the source file; ElevationFt is the elevation in internal units.
    /// </summary>
    public class LevelItem : INotifyPropertyChanged
    {
        private bool isSelected;

        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public string Elevation { get; set; }
        public double ElevationFt { get; set; }

        public bool IsSelected
        {
            get => isSelected;
            set { if (isSelected == value) return; isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
