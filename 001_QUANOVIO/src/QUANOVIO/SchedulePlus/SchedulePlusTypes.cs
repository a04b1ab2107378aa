using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using QUANOVIO.IssueRecord.Models;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>Sort key of a grid cell: numbers first by value, then text, then marker cells.</summary>
    internal struct CellValue : IComparable<CellValue>
    {
        public int Kind;
        public double Weight;
        public string Label;

        public int CompareTo(CellValue other)
        {
            if (Kind != other.Kind) return Kind.CompareTo(other.Kind);
            return Kind == 0 ? Weight.CompareTo(other.Weight)
                : string.Compare(Label, other.Label, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// The prefix that marks a material (link) column name. It stands outside the window class so the
    /// create and write handlers can use it without loading the window.
    /// </summary>
    internal static class LinkName
    {
        internal static bool Is(string name)
        {
            // Ordinal comparison, so the prefix must match exactly, case and culture aside.
            return name != null && name.StartsWith(global::Resources.Strings.BEY(), StringComparison.Ordinal);
        }

        internal static string Strip(string name)
        {
            // Names without the prefix, including null, are returned unchanged.
            if (!Is(name)) return name;
            return name.Substring(global::Resources.Strings.BEY().Length);
        }
    }

    /// <summary>An element of an issue group, in the host or in a linked model.</summary>
    public class IssueElemRef
    {
        public long Id { get; set; }
        public bool IsLinked { get; set; }
        public bool IsCurve { get; set; }
        public long LinkInstId { get; set; }
    }

    /// <summary>A saved schedule profile as listed in the profile list.</summary>
    public class ScheduleProfileItem
    {
        public string Name { get; set; }
        public string DocName { get; set; }
        public bool IsMtoTab { get; set; }
        public string SubInfo { get; set; }
        public ScheduleConfig Profile { get; set; }
        public bool IsPreloaded { get; set; }
    }

    /// <summary>Choices of the Excel export dialog.</summary>
    public class ExcelExportOptions
    {
        public bool HasHeader;
        public bool hasFooter;
        public bool IsFixed;
        public bool isPinned;
    }

    /// <summary>One grid filter rule: column, condition label, typed text and its number when it parses.</summary>
    internal class FilterRule2
    {
        public string Name2;
        public string Unit;
        public string Key;
        public double? Value;
    }

    /// <summary>Rows of a source table that merge into one row: the merged row, the originals and the key values.</summary>
    internal class DuplicateGroup
    {
        public DataRow Row;
        public List<DataRow> ChildRows;
        public Dictionary<string, string> Lookup;
    }

    /// <summary>One row of the grid filter panel. Choosing a field asks the window for that column's values.</summary>
    public class FilterRowModel : INotifyPropertyChanged
    {
        private const string NoField = "（无）";
        private string selectedField;
        private string selectedCondition;
        private string value;
        private List<string> availableValues = new List<string>();

        public int RowIndex { get; set; }
        public string Label { get; set; }
        public List<string> AvailableFields { get; set; }
        public List<string> AvailableConditions { get; set; }
        public Action<FilterRowModel> ValueSourceNeeded { get; set; }

        public string SelectedField
        {
            get => selectedField;
            set
            {
                if (selectedField == value) return;
                selectedField = value;
                OnPropertyChanged();
                ValueSourceNeeded?.Invoke(this);
            }
        }

        public string SelectedCondition
        {
            get => selectedCondition;
            set { selectedCondition = value; OnPropertyChanged(); }
        }

        public string Value
        {
            get => value;
            set { this.value = value; OnPropertyChanged(); }
        }

        public List<string> AvailableValues
        {
            get => availableValues;
            set { availableValues = value; OnPropertyChanged(); }
        }

        /// <summary>A field is chosen and a value is typed.</summary>
        public bool HasUsableValues => !string.IsNullOrWhiteSpace(SelectedField) && SelectedField != NoField && !string.IsNullOrWhiteSpace(Value);

        public bool IsEmpty => !HasUsableValues;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public partial class SchedulePlusWindow
    {
        private sealed partial class GridContext
        {
            public SchedulePlusWindow Owner;
            public DataGrid DataGrid;
        }
    }
}

namespace QUANOVIO.SchedulePlus.Models
{
    /// <summary>An issue group of the issue record, checkable in the issue list.</summary>
    public class IssueGroupItem : INotifyPropertyChanged
    {
        private bool isSelected;

        public IssueGroupItem(IssueGroup group)
        {
            Name = group.Name;
            Elements = group.Elements.Select(e => new IssueElemRef { Id = e.ElementId, IsLinked = e.IsLinked, LinkInstId = e.LinkInstanceId }).ToList();
        }

        public string Name { get; }
        public List<IssueElemRef> Elements { get; }

        public bool IsSelected
        {
            get => isSelected;
            set { if (isSelected != value) { isSelected = value; OnPropertyChanged(); } }
        }

        public override string ToString() => Name;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

namespace QUANOVIO.Master
{
    /// <summary>A phase or phase filter offered in the phase pickers; Id -1 means none.</summary>
    public class PhaseOption
    {
        public string Name { get; set; }
        public long Id { get; set; }
        public override string ToString() => Name;
    }
}
