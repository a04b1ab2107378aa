namespace QUANOVIO.ParameterFill.Handlers
{
    /// <summary>What a fill does with targets that already hold a value.</summary>
    public enum ExistingMode { Overwrite, SkipFilled, AskFirst }

    /// <summary>Which columns a sub-column fill takes as references: all, or those on the targets' level in the active view.</summary>
    public enum ColumnRefScope { All, SameLevel }

    /// <summary>An element spanning several grids gets the span (A~C), is skipped, or gets the grid at its centre.</summary>
    public enum GridOversizeMode { Span, Skip, Center }

    /// <summary>Which axis comes first in a two-axis label.</summary>
    public enum GridAxisOrder { ColumnFirst, RowFirst }

    /// <summary>The separators of grid labels and mass keys.</summary>
    public static class AxisCodec
    {
        /// <summary>Between the two grids of a span, e.g. A~C.</summary>
        public const string BlockSep = "~";
        /// <summary>Between the labels of two axes, e.g. A-1.</summary>
        public const string JoinSep = "-";
        /// <summary>Between a link instance id and a mass id in a picked mass key.</summary>
        public const string KeySep = ":";
    }
}
