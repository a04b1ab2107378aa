/*
 * Holds one file entry for a bound list, and reports selection and status changes to the view
 * through PropertyChanged. Status drives two computed properties, the localized status text and a
 * color string, so setting Status also raises notifications for both. The modification time is
 * read from disk once on first access and then cached. Path, size text, central flag and subfolder
 * are plain values that raise no notifications.
 */
using System.ComponentModel;
using System.IO;
using QUANOVIO.Shared;
using Strings = Resources.Strings;

namespace QUANOVIO.AutoDetach.Models
{
    public class RevitFileItem : INotifyPropertyChanged
    {
        private FileStatus _Status;
        private string _File;
        private string _FileSize;
        private string _ModifiedTimeCached;
        private bool _IsCentralFile;
        /// <summary>
        /// Starts as the localized waiting text on its own; it is not derived from Status and
        /// changes only when StatusMessage is set.
        /// </summary>
        private string _StatusMessage = Lang.T("En attente", "Waiting");
        private string _SubFolder = string.Empty;

        public string FilePath
        {
            get => _File;
            set => _File = value;
        }

        public string FileName => System.IO.Path.GetFileName(FilePath);

        public string FileSizeText
        {
            // Holds whatever text the caller assigns; no size formatting happens here.
            get { return _FileSize; }
            set { _FileSize = value; }
        }

        public string ModifiedText
        {
            get
            {
                // A null cache means the time has not been read yet; after the first read the
                // value is never refreshed, so later changes to the file on disk do not show.
                if (_ModifiedTimeCached == null)
                {
                    try
                    {
                        // When the file is missing, or the check or read throws, the placeholder
                        // string is cached instead, so the disk is not queried again.
                        _ModifiedTimeCached = File.Exists(FilePath) ? File.GetLastWriteTime(FilePath).ToString(Strings.Xn()) : Strings.p();
                    }
                    catch
                    {
                        _ModifiedTimeCached = Strings.p();
                    }
                }
                return _ModifiedTimeCached;
            }
        }

        public bool IsCentralFile
        {
            // IsCentralFile and SubFolder raise no notifications, so set them before the item is
            // bound.
            get => _IsCentralFile;
            set => _IsCentralFile = value;
        }

        public string SubFolder
        {
            get => _SubFolder;
            set => _SubFolder = value;
        }

        private bool _IsSelected = true;
        public bool IsSelected
        {
            get => _IsSelected;
            set
            {
                _IsSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public FileStatus Status
        {
            get => _Status;
            set
            {
                // StatusText and StatusColor have no fields of their own and are computed from
                // _Status, so their notifications are raised here; without them bound labels would
                // keep showing the previous status.
                _Status = value;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusColor));
            }
        }

        public string StatusMessage
        {
            get => _StatusMessage;
            set
            {
                _StatusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public string StatusText
        {
            get
            {
                switch (_Status)
                {
                    case FileStatus.Waiting: return Lang.T("En attente", "Waiting");
                    case FileStatus.Processing: return Lang.T("Traitement...", "Processing...");
                    case FileStatus.Done: return Lang.T("Terminé", "Done");
                    case FileStatus.Error: return Lang.T("Erreur", "Error");
                    case FileStatus.Skipped: return Lang.T("Ignoré (mot de passe)", "Skipped (password)");
                    // Covers any status value not listed above, such as an integer cast to
                    // FileStatus.
                    default: return Strings.gs();
                };
            }
        }

        public string StatusColor
        {
            get
            {
                switch (_Status)
                {
                    case FileStatus.Waiting: return Strings.atR();
                    case FileStatus.Processing: return Strings.atr();
                    case FileStatus.Done: return Strings.atS();
                    case FileStatus.Error: return Strings.ats();
                    case FileStatus.Skipped: return Strings.atT();
                    // An unlisted status gets the same color as Waiting.
                    default: return Strings.atR();
                };
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Protected so that derived classes can raise notifications for their own properties.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
