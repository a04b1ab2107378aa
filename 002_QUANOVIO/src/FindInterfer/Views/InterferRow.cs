using QUANOVIO.FindInterfer.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.FindInterfer.Views
{
    /// <summary>
    /// Строка списка пересечений для привязки к DataGrid.
    /// Подтягивает в плоском виде данные с обоих участников пересечения.
    /// </summary>
    public class InterferRow
    {
        /// <summary>
        /// Every display property reads Hit without a null check, so Hit must be set before the row
        /// is bound. Only A and B may be null. Values are computed on each read and no change is
        /// raised, so replacing Hit does not refresh a bound grid.
        /// </summary>
        public InterferHit Hit { get; set; }

        /// <summary>Вид пересечения: точное/пограничное.</summary>
        public string Kind { get { return Hit.IsExact ? Lang.T("пересечение", "intersection") : Lang.T("касание", "touching"); } }
        /// <summary>Id первого элемента (для связанного добавляется префикс).</summary>
        public string AId { get { return FormatId(Hit.A); } }
        /// <summary>Категория первого элемента.</summary>
        public string ACategory { get { return Hit.A != null ? Hit.A.Category : string.Empty; } }
        /// <summary>Тип/семейство первого элемента.</summary>
        public string AType { get { return Hit.A != null ? Hit.A.FamilyType : string.Empty; } }
        /// <summary>Id второго элемента.</summary>
        public string BId { get { return FormatId(Hit.B); } }
        /// <summary>Категория второго элемента.</summary>
        public string BCategory { get { return Hit.B != null ? Hit.B.Category : string.Empty; } }
        /// <summary>Тип/семейство второго элемента.</summary>
        public string BType { get { return Hit.B != null ? Hit.B.FamilyType : string.Empty; } }
        /// <summary>Процент для пограничных пересечений, прочерк для точных.</summary>
        public string PercentText { get { return Hit.IsExact ? "—" : Hit.Percent.ToString("F2"); } }

        /// <summary>
        /// A null item gives an empty cell. A linked item with Id 12345 shows as "L12345".
        /// </summary>
        private static string FormatId(InterferItem item) { return item != null ? (item.IsLinked ? "L" : string.Empty) + item.Id.ToString() : string.Empty; }
    }
}
