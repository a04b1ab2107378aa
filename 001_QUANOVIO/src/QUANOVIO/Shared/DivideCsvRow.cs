/*
 * Carries one row of the split-result CSV: text for category, type name and level, nullable length
 * and area, the original and resulting element ids, and whether a split actually took place.
 */
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace QUANOVIO.Shared
{
    /// <summary>分割結果 CSV の 1 行。</summary>
    public class DivideCsvRow
    {
        public string Category = Resources.Strings.p(); //カテゴリー名
        public string TypeName = Resources.Strings.p();  //タイプ名
        public string Level = Resources.Strings.p();
        public double? LengthMm;  //長さ(mm)
        public double? AreaM2;    //面積(m2)
        public long OriginalId;
        public long ResultId;
        public bool Divided;     //実際に分割されたか
    }

}
