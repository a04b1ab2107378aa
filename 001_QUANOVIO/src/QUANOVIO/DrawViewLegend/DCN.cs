namespace QUANOVIO.DrawViewLegend
{
    // Stands in for the program's hidden text table: each accessor returns its own key.
    public static class DCN
    {
        public static string NotAvailable() => "NotAvailable";
    }
}
