/*
 * Gives the XAML designer a data context filled with fixed sample data: three CADInfo rows with
 * the first one selected, plus status and count texts. The properties are plain fields with no
 * change notification. PropertyChanged is declared but never raised, so changes made after
 * construction do not reach bindings. Each command is a separate DesignCommand, which is always
 * enabled and does nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using QUANOVIO.FindCAD.Models;

namespace QUANOVIO.FindCAD.UI
{
    // XAML tasarım zamanı ön izleme için ViewModel taklidi

    public class FindCADViewModelDesign : INotifyPropertyChanged
    {
        #region Özellikler

        private string           _statusMessage = "Hazır — Revit penceresinden yükle";
        /// <summary>
        /// null! silences the nullable warning because the constructor assigns the list before
        /// anything reads it.
        /// </summary>
        private ObservableCollection<CADInfo> _cadList = null!;
        private CADInfo?         _selectedCAD;
        private string           _searchText = "";
        /// <summary>
        /// This is fixed text. It is not derived from CADList, even though it matches the three
        /// sample rows.
        /// </summary>
        private string           _cadCountText = "3 CAD alt grubu";

        public ObservableCollection<CADInfo> CADList
        {
            get => _cadList;
            set => _cadList = value;
        }

        public CADInfo? SelectedCAD 
        { 
            get => _selectedCAD; 
            set => _selectedCAD = value; 
        }

        public string StatusMessage 
        { 
            get => _statusMessage; 
            set => _statusMessage = value; 
        }

        public string SearchText 
        { 
            get => _searchText; 
            set => _searchText = value; 
        }

        public string CADCountText 
        { 
            get => _cadCountText; 
            set => _cadCountText = value; 
        }

        #endregion

        #region Komutlar

        /// <summary>
        /// If a designer button is clicked, nothing happens, because Execute on this command is
        /// empty.
        /// </summary>
        private readonly ICommand _loadCADListCommand = new DesignCommand();
        public ICommand LoadCADListCommand => _loadCADListCommand;
        
        private readonly ICommand _zoomToCADCommand   = new DesignCommand();
        public ICommand ZoomToCADCommand => _zoomToCADCommand;
        
        private readonly ICommand _findOriginCommand  = new DesignCommand();
        public ICommand FindOriginCommand => _findOriginCommand;
        
        private readonly ICommand _deleteCADCommand   = new DesignCommand();
        public ICommand DeleteCADCommand => _deleteCADCommand;
        
        private readonly ICommand _clearSearchCommand = new DesignCommand();
        public ICommand ClearSearchCommand => _clearSearchCommand;

        #endregion

        public FindCADViewModelDesign()
        {
            _cadList = new ObservableCollection<CADInfo>
            {
                new CADInfo
                {
                    Name = "ÖRNEK_194_1.RVT - Mimari_CAD",
                    ViewName = "01 - Zemin Kat Planı",
                    IsLinked = false,
                    WorksetName = "194_Mimari"
                },
                new CADInfo
                {
                    Name = "4400 Ankara - A Projesi_CAD",
                    ViewName = "02 - Birinci Kat Planı",
                    IsLinked = true,
                    WorksetName = "01_Ortak"
                },
                new CADInfo
                {
                    Name = "194_1_Detaylar_CAD",
                    ViewName = "03 - Sistem Detayı",
                    IsLinked = false,
                    WorksetName = "194_Mimari"
                }
            };

            // Preselects the first row so the designer shows a selected state. This index requires
            // the list above to be non-empty.
            _selectedCAD = _cadList[0];
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    // Sadece tasarım zamanı için sahte komut — her zaman çalıştırılabilir, hiçbir şey yapmaz.

    public class DesignCommand : ICommand
    {
        public bool      CanExecute(object? p) => true;
        public void      Execute(object? p) { }
        /// <summary>
        /// Empty accessors discard handlers, since CanExecute never changes from true.
        /// </summary>
        public event     EventHandler? CanExecuteChanged { add { } remove { } }
    }

}
