/*
 * Holds the unit labels used for display and the row type of the summary table. Each SumRow keeps
 * raw internal totals for summing, separate display values, and text columns bound to the UI. Only
 * the text properties and IsChecked raise PropertyChanged, so a bound UI does not refresh when the
 * numeric fields or IsSubtotal change.
 */
using System.ComponentModel;
using System.Windows;

namespace QUANOVIO.MassSum
{
    /// <summary>หน่วยวัดที่ใช้แสดงผล.</summary>
    public class UnitInfo
    {
        public string Length { get; set; } = "m";
        public string Area   { get; set; } = "m²";
        public string Volume { get; set; } = "m³";
    }

    /// <summary>
    /// แถวใน table สรุป — ค่า internal สำหรับ sum/subtotal, ค่า display สำหรับแสดงผล.
    /// IsSubtotal=true สำหรับแถวรวม; ช่องข้อความ (CountText/LengthText/...) แจ้ง PropertyChanged เมื่อเปลี่ยน.
    /// </summary>
    public class SumRow : INotifyPropertyChanged
    {
        public string CategoryName { get; set; }
        public string TypeName { get; set; }

        /// <summary>
        /// IsSubtotal drives CheckVisibility, but neither raises PropertyChanged, so set it before
        /// the row is bound or the checkbox will not hide.
        /// </summary>
        public bool   IsSubtotal       { get; set; } = false;         // row ปกติ false; แถวรวม true
        public int    Count            { get; set; } = 0;

        public double LengthInternal { get; set; } = 0;
        public double AreaInternal   { get; set; } = 0;
        public double VolumeInternal { get; set; } = 0;

        // flag ว่าแถวนั้นมีค่านั้น
        public bool HasLength { get; set; } = false;
        public bool HasArea   { get; set; } = false;
        public bool HasVolume { get; set; } = false;

        // ค่าแสดงผล
        public double LengthDisplay { get; set; } = 0;
        public double AreaDisplay   { get; set; } = 0;
        public double VolumeDisplay { get; set; } = 0;

        /// <summary>
        /// Backing fields for the text properties below. Their setters always raise
        /// PropertyChanged, even when the value is unchanged, unlike IsChecked.
        /// </summary>
        private string _countText;
        private string _lengthText;
        private string _areaText;
        private string _volumeText;
        private bool _isChecked = true;

        // ข้อความที่ bind กับ UI
        public string CountText  { get => _countText;  set { _countText = value;  Raise(nameof(CountText)); } }
        public string LengthText { get => _lengthText; set { _lengthText = value; Raise(nameof(LengthText)); } }
        public string AreaText   { get => _areaText;   set { _areaText = value;   Raise(nameof(AreaText)); } }
        public string VolumeText { get => _volumeText; set { _volumeText = value; Raise(nameof(VolumeText)); } }

        /// <summary>แถว subtotal ไม่มี checkbox (Visibility.Collapsed).</summary>
        public Visibility CheckVisibility => IsSubtotal ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// เลือกแถวนี้หรือไม่ — default true; แจ้ง PropertyChanged เมื่อค่าเปลี่ยนเท่านั้น.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Skipping equal values avoids redundant notifications. For example, setting true
                // on a row that is already checked raises nothing.
                if (_isChecked == value) { return; }
                _isChecked = value;
                Raise(nameof(IsChecked));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call makes raising a no-op when nothing is subscribed.
        /// </summary>
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
