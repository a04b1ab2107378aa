using System.Runtime.InteropServices;

namespace App.Failures
{
    /// <summary>
    /// 첫 글자 분류(숫자 → 영문 → 한글 → 기타 문자 → 특수문자) 순으로 정렬하고, 같은 분류끼리는 자연 정렬(A2 &lt; A10)한다.
    /// 빈 문자열은 맨 앞에 온다.
    /// </summary>
    internal static class NaturalSort
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string psz1, string psz2);

        /// <summary>문자열 두 개를 비교한다.</summary>
        public static int Compare(string left, string right)
        {
            left = left ?? Resources.Strings.p();
            right = right ?? Resources.Strings.p();
            int rankA = GetCategory(left);
            int rankB = GetCategory(right);
            // The category decides on its own, so any name starting with a digit sorts before any
            // Latin name, whatever follows.
            if (rankA != rankB)
            {
                return rankA.CompareTo(rankB);
            }

            try
            {
                // Windows 숫자 논리 정렬 API: "A2" < "A10", "음표 10" < "음표 20", "1층" < "10층" 순으로 비교한다.
                return StrCmpLogicalW(left, right);
            }
            catch
            {
                // This fallback loses number order: "A10" sorts before "A2".
                return string.Compare(left, right, System.StringComparison.CurrentCultureIgnoreCase);
            }
        }

        private static int GetCategory(string value)
        {
            // Empty strings rank -1, ahead of every category.
            if (value.Length == 0) return -1;
            char c = value[0];
            if (c >= '0' && c <= '9') return 0;
            if (c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z') return 1;
            // Hangul syllables plus compatibility jamo.
            if (c >= '\uAC00' && c <= '\uD7A3' || c >= '\u3131' && c <= '\u318E') return 2;
            // Letters and digits of other scripts land here.
            if (char.IsLetterOrDigit(c)) return 3;
            return 4;
        }
    }

    /// <summary>자연 정렬 비교기.</summary>
    internal sealed class NaturalComparer : System.Collections.Generic.IComparer<string>
    {
        public static readonly NaturalComparer Default = new NaturalComparer();

        public int Compare(string x, string y) => NaturalSort.Compare(x, y);
    }
}
