/*
 * Holds one file row for a list view, and raises change notifications only for the selection,
 * status and detail fields that change while the list is shown.
 */
using System.ComponentModel;
using System.IO;
using Strings = Resources.Strings;

namespace QUANOVIO.AutoDetach.Models
{
    public class IfcFileRow : INotifyPropertyChanged
    {
        private string _Path;
        private string _SubFolder = string.Empty;
        private bool _IsSelected = true;
        private string _Status = Strings.p();
        private string _Detail = Strings.p();

        /// <summary>
        /// Path and SubFolder raise no PropertyChanged, so a bound view does not refresh if they
        /// are changed after binding.
        /// </summary>
        public string Path
        {
            get => _Path;
            set => _Path = value;
        }

        /// <summary>
        /// Computed from Path on each read and never notified, so it follows Path only when the
        /// view re-reads it.
        /// </summary>
        public string FileName => System.IO.Path.GetFileName(Path);

        public string SubFolder
        {
            get => _SubFolder;
            set => _SubFolder = value;
        }

        public bool IsSelected
        {
            get => _IsSelected;
            // Notifies on every assignment, even when the value is unchanged.
            set
            {
                _IsSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public string Status
        {
            get => _Status;
            set
            {
                _Status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public string Detail
        {
            get => _Detail;
            set
            {
                _Detail = value;
                OnPropertyChanged(nameof(Detail));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
