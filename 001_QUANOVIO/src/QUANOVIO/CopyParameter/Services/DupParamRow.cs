/*
 * Row model for one parameter definition in the duplicate list, filled by
 * DuplicateScanner.BuildDuplicateRows and bindable through On.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.CopyParameter.Services
{
    public class DupParamRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _on;
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes, using a resource string as
        /// the property name.
        /// </summary>
        public bool On { get { return _on; } set { if (_on == value) return; _on = value; var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(Resources.Strings.bGY())); } }

        public long Id { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
        public string Kind { get; set; }
        public string Bind { get; set; }
        public int Values { get; set; }
        /// <summary>
        /// Formats Values through Lang.T with two language variants; a value of zero or less uses a
        /// separate no-values text.
        /// </summary>
        public string ValuesText { get { return Values > 0 ? Lang.T((Resources.Strings.bKf() + Values.ToString(Resources.Strings.zJ()) + Resources.Strings.Tb()), (Values.ToString(Resources.Strings.zJ()) + Resources.Strings.bKG())) : Lang.T(Resources.Strings.bKe(), Resources.Strings.bKF()); } }
        public int Band { get; set; }
    }
}
