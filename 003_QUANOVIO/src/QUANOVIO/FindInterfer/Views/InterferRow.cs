/*
 * Turns one InterferHit into the display strings of a results-grid row, recomputed from the hit on
 * every read.
 */
using QUANOVIO.FindInterfer.Models;
using QUANOVIO.Shared;


namespace QUANOVIO.FindInterfer.Views
{
    // ========================================================================
    //  InterferRow  -  wiersz tabeli wynikow (grid max ~8 kolumn)
    // ========================================================================
    public class InterferRow
    {
        public InterferHit Hit { get; set; }

        public string Kind
        {
            // Hit must be set before any getter runs, since each reads it directly.
            get { return Hit.IsExact ? Lang.T("Sciśle", "Exact") : Lang.T("Przybliżone", "Bounding box"); }
        }
        public string AId { get { return FormatId(Hit.A); } }
        /// <summary>
        /// A or B may be null, which leaves that side's columns empty.
        /// </summary>
        public string ACategory { get { return Hit.A == null ? string.Empty : Hit.A.Category; } }
        public string AType { get { return Hit.A == null ? string.Empty : Hit.A.FamilyType; } }
        public string BId { get { return FormatId(Hit.B); } }
        public string BCategory { get { return Hit.B == null ? string.Empty : Hit.B.Category; } }
        public string BType { get { return Hit.B == null ? string.Empty : Hit.B.FamilyType; } }
        public string PercentText
        {
            // Exact hits always show "100"; otherwise Percent is rounded, e.g. 42.6 gives "43".
            get { return Hit.IsExact ? "100" : Hit.Percent.ToString("0"); }
        }

        private static string FormatId(InterferItem d) {
            if (d == null) { return string.Empty; }
            // Linked items get a link prefix, e.g. "🔗 123".
            return (d.IsLinked ? "🔗 " : string.Empty) + d.Id.ToString();
        }
    }
}
