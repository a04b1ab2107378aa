/*
 * Holds display data for one Revit link: its element id, status, path, version text, and the link
 * instance and link type it was read from.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.FindView
{
    /// <summary>
    /// Revit 链接文件信息
    /// </summary>
    public class RevitLinkItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private string _name;
        private ElementId _id;
        private string _status;
        private string _linkPath;
        private string _rvtVersion;
        private RevitLinkInstance _instance;
        private RevitLinkType _linkType;

        public ElementId Id { get => _id; set => _id = value; }
        public string Status { get => _status; set => _status = value; }
        public string LinkPath { get => _linkPath; set => _linkPath = value; }
        public string RvtVersion { get => _rvtVersion; set => _rvtVersion = value; }
        public RevitLinkInstance Instance { get => _instance; set => _instance = value; }
        public RevitLinkType LinkType { get => _linkType; set => _linkType = value; }
        /// <summary>
        /// Name is the only setter here that raises PropertyChanged; the other setters only store
        /// their value, so bindings are not told when those values change later.
        /// </summary>
        public string Name { get => _name; set { _name = value; OnPropertyChanged(Shared.Lang.C("PropName")); } }
    }
}
