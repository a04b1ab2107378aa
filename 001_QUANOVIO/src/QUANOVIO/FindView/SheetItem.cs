/*
 * Holds one sheet's display data: number, name, revision fields, drawn-by and checked-by names, a
 * view count and the ViewSheet it came from. Only Name and SheetNumber announce changes through
 * PropertyChanged; every other setter only stores its value, so bindings are not told when those
 * values change later.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.FindView
{
    public class SheetItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private string _name;
        private string _sheetNumber;
        private ElementId _id;
        private string _revision;
        private string _revisionDate;
        private string _drawnBy;
        private string _checkedBy;
        private int _viewCount;
        private ViewSheet _revitSheet;

        public ElementId Id                 { get => _id;           set => _id           = value; }
        public string    SheetNumber        { get => _sheetNumber;  set { _sheetNumber   = value; OnPropertyChanged(Shared.Lang.C("PropSheetNumber")); } }
        public string    Revision           { get => _revision;     set => _revision     = value; }
        public string    RevisionDate       { get => _revisionDate; set => _revisionDate = value; }
        public string    DrawnBy            { get => _drawnBy;      set => _drawnBy      = value; }
        public string    CheckedBy          { get => _checkedBy;    set => _checkedBy    = value; }
        /// <summary>
        /// ViewCount keeps whatever number the caller sets; nothing here counts the sheet's views.
        /// </summary>
        public int       ViewCount          { get => _viewCount;    set => _viewCount    = value; }
        public ViewSheet RevitSheet         { get => _revitSheet;   set => _revitSheet   = value; }
        public string Name { get => _name; set { _name = value; OnPropertyChanged(Shared.Lang.C("PropName")); } }
    }
}
