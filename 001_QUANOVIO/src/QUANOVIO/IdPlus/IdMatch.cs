using System.ComponentModel;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.IdPlus
{
    /// <summary>
    /// One found element, in the current file or in a linked file.
    /// Implements INotifyPropertyChanged only for the dummy state, so bound rows
    /// can be refreshed after a dummy is created.
    /// </summary>
    public class IdMatch : INotifyPropertyChanged
    {
        public long SearchId { get; set; }

        public string? FileName { get; set; }

        public bool IsCurrentFile { get; set; }
        /// <summary>
        /// Stays InvalidElementId unless a link instance is assigned.
        /// </summary>
        public ElementId LinkInstanceId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Element found in the file.</summary>
        public ElementId FoundElementId { get; set; } = ElementId.InvalidElementId;

        public string? CategoryName { get; set; }
        public string? ElementName { get; set; }
        public XYZ?    HostMin     { get; set; }
        public XYZ?    HostMax     { get; set; }
        /// <summary>
        /// Bounds count only when both corners are set; a single corner gives no box.
        /// </summary>
        public bool    HasBox      => HostMin != null && HostMax != null;

        public ElementId DummyId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// HasDummy treats both a null ID and InvalidElementId as "no dummy"; DummyState follows
        /// it.
        /// </summary>
        public bool HasDummy => DummyId != null && DummyId != ElementId.InvalidElementId;

        /// <summary>True when the row was added from a viewer document.</summary>
        public bool FromViewer { get; set; }

        /// <summary>
        /// Source, Location and DummyState are rebuilt in the current Lang language on every read,
        /// so they are display text only.
        /// </summary>
        public string Source   => FromViewer ? Lang.T("Просмотровый документ", "Viewer document") : Lang.T("Revit модель", "Revit model");
        public string Location => IsCurrentFile ? Lang.T("Текущий файл", "Current file") : Lang.T("Связанный файл", "Linked file");
        public string DummyState => HasDummy ? Lang.T("есть", "Yes") : Lang.T("нет", "No");

        public void RaiseDummyChanged()
        {
            RaisePropertyChanged(nameof(DummyId));
            RaisePropertyChanged(nameof(HasDummy));
            RaisePropertyChanged(nameof(DummyState));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void RaisePropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
