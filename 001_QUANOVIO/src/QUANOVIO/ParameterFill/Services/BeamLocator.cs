/*
 * Turns a Revit member into a grid-location label. Build takes the column and row axis views from
 * SubColumnLocator. Label calls Resolve, which gets the member's plan center line from
 * MemberCenter and picks the grid axis the member runs parallel to. Resolve then finds the
 * member's position on that axis with LocateLine and the range it crosses on the other axis with
 * AbsoluteRegionLabel, and packs both into a BeamMatch. Label turns the match into column and row
 * parts and joins them, reading ToleranceFt and LowerLeftBay on each call; LastWhy is reset per
 * call and records where Resolve gave up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace QUANOVIO.ParameterFill.Services
{
    /// <summary>
    /// 梁などの部位の「通芯区画」ラベルを求めるサービス。
    ///
    /// 部材の平面中心線が通芯列または通芯行のいずれかと平行なものだけを対象とし、
    /// 長軸に沿った通芯軸上の位置(通芯名または区画名)と、もう一方の軸上で部材が
    /// 跨ぐ範囲の通芯名(異なれば連結、同一なら 1 つ)を組み合わせてラベルとする。
    /// </summary>
    public class BeamLocator
    {
        /// <summary>部材を通芯と平行とみなす角度の許容(ラジアン、約 5 度)。</summary>
        const double ParallelToleranceRad = 0.0873;

        // 平面上の位置比較許容(約 1mm、MemberCenter.PosTol と一致)。
        const double PosTol = 0.0033;

        /// <summary>
        /// Axis views from SubColumnLocator; Resolve uses their Normal, Dir and Project, and Label
        /// tells row from column by comparing the chosen axis with rowView.
        /// </summary>
        GridAxisView colView;
        GridAxisView rowView;
        double tol = 0.49212598425196846;   // 既定 150mm
        bool lowerLeftBay = false;

        /// <summary>
        /// Distance in feet within which a projected position counts as lying on a grid line in
        /// LocateLine and NearAnyLine; Resolve replaces zero or negative values with the default.
        /// </summary>
        public double ToleranceFt
        {
            get { return tol; }
            set { tol = value; }
        }

        /// <summary>
        /// 通芯軸上で部材が通芯に一致しない場合に、区画名の代わりに下側(左側)の通芯名を採り、
        /// もう一方の軸も範囲の下側(左側)の通芯名を採る(false=既定 / 区画名)。
        /// </summary>
        public bool LowerLeftBay
        {
            get { return lowerLeftBay; }
            set { lowerLeftBay = value; }
        }

        /// <summary>
        /// At least two lines per axis are needed so that a bay between lines can exist; Resolve
        /// returns null while this is false.
        /// </summary>
        public bool IsValid
        {
            get { return colView != null && rowView != null && colView.Lines.Count >= 2 && rowView.Lines.Count >= 2; }
        }

        /// <summary>
        /// Tolerance and LowerLeftBay keep their defaults here; set them on the returned object
        /// before calling Label.
        /// </summary>
        public static BeamLocator Build(Document doc, ICollection<ElementId> gridIds)
        {
            SubColumnLocator sub = SubColumnLocator.Build(doc, gridIds);
            return new BeamLocator { colView = sub.ColumnAxis, rowView = sub.RowAxis };
        }

        /// <summary>
        /// 成否の理由(失敗調査用)。
        /// </summary>
        public Why LastWhy { get; private set; } = Why.Ok;

        /// <summary>
        /// 梁(beam)の平面中心線から「通芯区画ラベル」を取る。
        /// </summary>
        public string Label(Element beam, Transform t)
        {
            // Reset first so a successful call never reports an earlier failure; an invalid
            // locator or a null or deleted element returns null while this stays Ok.
            LastWhy = Why.Ok;
            var R = Resolve(beam, t);
            if (R == null) return null;

            // axis(=採用した通芯軸)に属する位置文字列
            string axisPos = R.ExactLine ? R.Axis.Lines[R.LineIndex].Value : ResolveLabel(R.Axis, R.LineIndex);
            string endLabel = R.Label2;
            // LowerLeftBay only changes bay results: the lower line's name replaces the bay name
            // on this axis, and the crossed range's lower line name replaces the range label on
            // the other axis when one was found.
            if (LowerLeftBay && !R.ExactLine)
            {
                axisPos = R.Axis.Lines[R.LineIndex].Value;
                if (!string.IsNullOrEmpty(R.AltLabel)) endLabel = R.AltLabel;
            }

            // The chosen axis fills the row part when it is rowView and the column part otherwise,
            // so the output is always column part, separator, row part.
            bool isRow = R.Axis == rowView;
            string colPos = isRow ? endLabel : axisPos;  // 通芯列
            string rowPos = isRow ? axisPos : endLabel;  // 通芯行
            return colPos + Resources.Strings.aGN() + rowPos;
        }

        /// <summary>通芯 index とその次の通芯から区画名を作る。最後の通芯ならその名前のみ。</summary>
        static string ResolveLabel(GridAxisView axis, int index)
        {
            // An out-of-range index returns Resources.Strings.p(); names are ordered with
            // CompareNatural, so X10 and X2 give X2, separator, X10.
            List<KeyValuePair<double, string>> lines = axis.Lines;
            if (index < 0 || index >= lines.Count)
                return Resources.Strings.p();
            if (index + 1 >= lines.Count)
                return lines[index].Value;
            string first = lines[index].Value;
            string second = lines[index + 1].Value;
            if (CompareNatural(first, second) > 0)
                return second + Resources.Strings.gs() + first;
            return first + Resources.Strings.gs() + second;
        }

        BeamMatch Resolve(Element member, Transform t)
        {
            if (!IsValid || member == null || !member.IsValidObject) return null;

            // nA/dA are the column axis normal and direction and nB/dB the row axis ones;
            // MemberCenter uses them only when it falls back to the bounding box.
            PlanCenterLine planLine = MemberCenter.Of(member, t, colView.Normal, colView.Dir, rowView.Normal, rowView.Dir);
            if (planLine == null) { LastWhy = Why.NoShape; return null; }

            // 通芯との平行判定は部材の方向ベクトルのみを使う。
            XYZ dir = planLine.Dir;
            XYZ hido = planLine.P0, sibo = planLine.P1;
            bool fromCurve = planLine.FromCurve;

            // Each value is the absolute 2D cross product with an axis direction, which for unit
            // vectors is the sine of the angle between them; a member 3 degrees off the row
            // direction gives about 0.052, under the limit of about 0.087.
            double sang = Math.Sin(ParallelToleranceRad);
            double sinRow = Math.Abs(dir.X * rowView.Dir.Y - dir.Y * rowView.Dir.X); // 通芯行方向との sin
            double sinCol = Math.Abs(dir.X * colView.Dir.Y - dir.Y * colView.Dir.X); // 通芯列方向との sin
            GridAxisView axis;
            GridAxisView other;
            // The row axis wins ties and any case where it is within the limit and at least as
            // close as the column axis; a member off both axes fails with NotParallel.
            if (sinRow <= sang && sinRow <= sinCol)
            {
                axis = rowView; other = colView;
            }
            else if (sinCol <= sang)
            {
                axis = colView; other = rowView;
            }
            else
            {
                LastWhy = Why.NotParallel;
                return null;
            }

            // もう一方の軸上で部材が跨ぐ範囲
            double oPosHido = other.Project(hido);
            double oPosSibo = other.Project(sibo);
            double oMin = Math.Min(oPosHido, oPosSibo);
            double oMax = Math.Max(oPosHido, oPosSibo);
            string distLabel;
            string endLabel = AbsoluteRegionLabel(other, oMin, oMax, out distLabel);
            if (endLabel == null) { LastWhy = Why.OutsideGrid; return null; }

            // axis 上の位置
            double pos = axis.Project(hido);
            double tolFt = ToleranceFt > 0 ? ToleranceFt : 0.49212598425196846;

            // LocationCurve を持たない部材は節点位置を使う。ただし中心線位置が通芯に一致し、
            // 節点位置が一致しない場合は中心線位置のまま。
            if (!fromCurve && MemberCenter.InsertPos(member, t, axis.Normal, out double insPos))
            {
                // The node replaces the center line unless the center lies on a grid line and the
                // node does not; with lines at 0 and 20, center 0.1 and node 3 keep 0.1, while
                // center 5 and node 0.2 use 0.2.
                if (NearAnyLine(axis, insPos, tolFt) || !NearAnyLine(axis, pos, tolFt))
                    pos = insPos;
            }

            // A position before the first or after the last line fails with OutsideGrid; a bay
            // result carries the lower line's index.
            if (!LocateLine(axis, pos, tolFt, out int axisIndex, out bool exact))
            {
                LastWhy = Why.OutsideGrid;
                return null;
            }

            BeamMatch R = new BeamMatch();
            R.Axis = axis; R.Label2 = endLabel; R.AltLabel = distLabel; R.LineIndex = axisIndex; R.ExactLine = exact;
            return R;
        }

        /// <summary>
        /// Same tolerance test as the first pass of LocateLine, used only to choose between the
        /// center line and the node position.
        /// </summary>
        static bool NearAnyLine(GridAxisView axis, double pos, double tolerance)
        {
            foreach (KeyValuePair<double, string> line in axis.Lines)
            {
                if (Math.Abs(pos - line.Key) <= tolerance)
                    return true;
            }
            return false;
        }

        /// <summary>範囲 [min, max] を含む通芯の範囲名。lowLabel には範囲下側の通芯名を返す。</summary>
        static string AbsoluteRegionLabel(GridAxisView axis, double min, double max, out string lowLabel)
        {
            lowLabel = null;
            List<KeyValuePair<double, string>> lines = axis.Lines;
            if (lines.Count == 0) return null;

            int lo = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (!(lines[i].Key <= min + PosTol)) break;
                lo = i;
            }
            int hi = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Key >= max - PosTol)
                {
                    hi = i;
                    break;
                }
            }
            // A range reaching below the first or past the last line is clamped to the outer
            // lines, so null comes only from an empty axis.
            if (lo < 0) lo = 0;
            if (hi > lines.Count - 1) hi = lines.Count - 1;
            // With lines closer than twice PosTol, lo can end past hi; the swap keeps lo the lower
            // index.
            if (hi < lo)
            {
                int swap = lo;
                lo = hi;
                hi = swap;
            }

            lowLabel = lines[lo].Value;
            // A range on one line yields that name alone, e.g. range 10 to 10 gives lo 1, hi 1 and
            // label 2.
            if (lo == hi) return lines[lo].Value;

            string first = lines[lo].Value;
            string last = lines[hi].Value;
            if (CompareNatural(first, last) > 0)
                return last + Resources.Strings.gs() + first;
            return first + Resources.Strings.gs() + last;
        }

        /// <summary>位置が通芯に一致すればその index(exact=true)、通芯間ならその下側の index。範囲外は false。</summary>
        static bool LocateLine(GridAxisView axis, double pos, double tolerance, out int index, out bool exact)
        {
            index = -1;
            exact = false;
            List<KeyValuePair<double, string>> lines = axis.Lines;
            if (lines.Count == 0) return false;

            // The lowest-index line within tolerance wins, so a line match always takes precedence
            // over a bay.
            for (int i = 0; i < lines.Count; i++)
            {
                if (Math.Abs(pos - lines[i].Key) <= tolerance)
                {
                    index = i;
                    exact = true;
                    return true;
                }
            }

            if (pos < lines[0].Key || pos > lines[lines.Count - 1].Key) return false;

            // Strict comparisons suffice because a position equal to a line key already matched in
            // the first pass.
            for (int i = 0; i < lines.Count - 1; i++)
            {
                if (pos > lines[i].Key && pos < lines[i + 1].Key)
                {
                    index = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>数字部分を数値として比較する自然順比較(英字は大文字小文字を区別しない)。</summary>
        static int CompareNatural(string a, string b)
        {
            a = a ?? string.Empty;
            b = b ?? string.Empty;
            int i = 0;
            int j = 0;
            // Digit runs compare by numeric value and other characters one at a time after
            // upper-casing; B9 against b10 gives B equal to b, then 9 below 10, so -1.
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int startA = i;
                    int startB = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    double.TryParse(a.Substring(startA, i - startA), NumberStyles.Any, CultureInfo.InvariantCulture, out double numA);
                    double.TryParse(b.Substring(startB, j - startB), NumberStyles.Any, CultureInfo.InvariantCulture, out double numB);
                    if (numA != numB)
                        return numA < numB ? -1 : 1;
                }
                else
                {
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0) return c;
                    i++;
                    j++;
                }
            }
            // When one string runs out, the one with fewer characters left sorts first, so A comes
            // before A1; 01 and 1 compare equal.
            return (a.Length - i).CompareTo(b.Length - j);
        }

        /// <summary>
        /// Resolve's result: Axis is the axis the member runs along, LineIndex and ExactLine its
        /// place from LocateLine, Label2 the other axis range label and AltLabel that range's lower
        /// line name.
        /// </summary>
        class BeamMatch
        {
            public GridAxisView Axis;
            public string Label2;
            public string AltLabel;
            public int LineIndex;
            public bool ExactLine;
        }

        /// <summary>
        /// Set by Resolve: NoShape when no center line was found, NotParallel when the member is
        /// off both axes, OutsideGrid when either axis lookup fails.
        /// </summary>
        public enum Why
        {
            Ok = 0,
            NoShape = 1,
            NotParallel = 2,
            OutsideGrid = 3,
        }
    }
}
