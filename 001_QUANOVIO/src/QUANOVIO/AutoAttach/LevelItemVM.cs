namespace QUANOVIO.AutoAttach
{
    /// <summary>One row of the window's bottom or top level list (elevation in feet).</summary>
    public class LevelItemVM
    {
        public string Label { get; set; }
        public double ElevFt { get; set; }
        public bool IsChecked { get; set; }
    }
}
