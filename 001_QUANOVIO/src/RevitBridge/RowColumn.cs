namespace RevitBridge
{
    /// <summary>
    /// A grid cell's row and column index (SchedulePlusWindow's paste).
    /// </summary>
    internal sealed class RowColumn<TRow, TColumn>
    {
        public readonly TRow Row;

        public readonly TColumn Column;

        public RowColumn(TRow row, TColumn column)
        {
            Row = row;
            Column = column;
        }
    }
}
