namespace QUANOVIO.MassSum
{
    /// <summary>
    /// The fixed texts and formats of the Mass Sum table and its export. It stands in for the program's hidden table:
    /// the texts (file prefix, state marks, sheet name and column headers) are their own keys; only the number and
    /// date formats, the file extension and the empty mark are written out, since the code formats and saves with them.
    /// </summary>
    internal static class Config
    {
        public const string NumFormat = "0.00";
        public const string Prefix = "Prefix";
        public const string DateFormat = "yyyyMMdd_HHmmss";
        public const string Suffix = ".csv";
        public const string Empty = "";
        public const string Yes = "Yes";
        public const string No = "No";
        public const string TotalCategory = "TotalCategory";
        public const string SheetName = "SheetName";
        public const string ColState = "ColState";
        public const string ColCategory = "ColCategory";
        public const string ColTypeName = "ColTypeName";
        public const string ColCount = "ColCount";
        public const string ColLength = "ColLength";
        public const string ColArea = "ColArea";
        public const string ColVolume = "ColVolume";
    }
}
