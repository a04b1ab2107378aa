namespace QUANOVIO.MassSum
{
    /// <summary>
    /// The fixed texts and formats of the Mass Sum table and its export: number and file-name
    /// formats, the state column's marks, and the sheet's name and column headers.
    /// </summary>
    internal static class Config
    {
        public const string NumFormat = "0.00";
        public const string Prefix = "MassSum_";
        public const string DateFormat = "yyyyMMdd_HHmmss";
        public const string Suffix = ".xlsx";
        public const string Empty = "";
        public const string Yes = "Y";
        public const string No = "N";
        public const string TotalCategory = "Total";
        public const string SheetName = "Mass Sum";
        public const string ColState = "Checked";
        public const string ColCategory = "Category";
        public const string ColTypeName = "Type";
        public const string ColCount = "Count";
        public const string ColLength = "Length";
        public const string ColArea = "Area";
        public const string ColVolume = "Volume";
    }
}
