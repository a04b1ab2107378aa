using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.FilterPlus.Models;

namespace QUANOVIO.FindInterfer.Models
{
    /// <summary>
    /// ตัวเลือกของ Find Interference — ตัวกรอง + mode การทับ.
    /// </summary>
    public class InterferOptions
    {
        /// <summary>รวม Element ใน Revit model link ด้วย (default false = host ล้วน)</summary>
        public bool IncludeLinks { get; set; } = false;
        /// <summary>mode ตรงกันสนิท — default true</summary>
        public bool ExactMatch { get; set; } = true;
        /// <summary>mode ทับกันบางส่วน (ช่วง Min–Max %) — default true</summary>
        public bool PartialMatch { get; set; } = true;
        /// <summary>%ทับขั้นต่ำ</summary>
        public double MinPercent { get; set; } = 0.1;
        /// <summary>%ทับสูงสุดของ mode ทับบางส่วน</summary>
        public double MaxPercent { get; set; } = ExactThreshold;
        /// <summary>จับทับเฉพาะ element หมวด category เดียวกันเท่านั้น (default false = ทุก category)</summary>
        public bool SameCategoryOnly { get; set; } = false;

        /// <summary>% ที่ถือเป็น “ตรงกันสนิท”</summary>
        public const double ExactThreshold = 99.9;
    }

    /// <summary>
    /// element หนึ่งชิ้นที่นำไปทับ — host หรือ link (<see cref="IsLinked"/>), LinkInstanceId + DocTitle ชี้ตัว link.
    /// </summary>
    public class InterferItem
    {
        /// <summary>
        /// Id alone can repeat between the host and links, so use Key where uniqueness matters.
        /// </summary>
        public long Id { get; set; }
        public string Category { get; set; } = string.Empty;
        public string FamilyType { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>category id ของ element; 0 = unknown</summary>
        public int CategoryId { get; set; }
        /// <summary>true = element อยู่ใน Revit link — "L" prefix ใน Key</summary>
        public bool IsLinked { get; set; }
        /// <summary>id ของ link instance ที่ element อยู่</summary>
        public long LinkInstanceId { get; set; }
        /// <summary>ชื่อ document ที่ element อยู่ (host หรือ link)</summary>
        public string DocTitle { get; set; } = string.Empty;
        /// <summary>path ของ document</summary>
        public string DocPath { get; set; } = string.Empty;

        public string Label => (IsLinked ? "[Link] " : string.Empty) + Category + " · " + FamilyType + " #" + Id;
        /// <summary>Cache key unique ข้าม host/link IDs</summary>
        public string Key => (IsLinked ? "L" + LinkInstanceId : "H") + ":" + Id;
    }

    /// <summary>
    /// คู่ที่ทับกันหนึ่งคู่ — แต่ละฝั่งเป็น host หรือ link แยกกัน (<see cref="InterferItem.IsLinked"/>).
    /// </summary>
    public class InterferHit
    {
        /// <summary>
        /// Text dereferences First and Second without null checks, so both must be set before Text
        /// is read.
        /// </summary>
        public InterferItem First { get; set; }
        public InterferItem Second { get; set; }
        /// <summary>0–100 = %ทับ</summary>
        public double Percent { get; set; }
        /// <summary>
        /// When IsExact is true, Text leaves out the percentage and the export writes 100.0, so
        /// Percent is never shown for exact hits.
        /// </summary>
        public bool IsExact { get; set; }

        /// <summary>ข้อความผล: "Label A ∩ Label B — x%"</summary>
        public string Text => (IsExact ? "Exact ~" : "")
            + First.Label
            + " ∩ "
            + Second.Label
            + (IsExact ? "" : " - " + Percent.ToString("0.0") + "%");
    }

    /// <summary>
    /// reference data ของ Revit link สำหรับ flow Check: <see cref="LinkIds"/> = type→family→ElementId[] ของ element ใน link,
    /// <see cref="Extra"/> = จำนวนต่อ type, <see cref="Parts"/> = ต้นไม้ที่ flatten แล้ว.
    /// </summary>
    public class InterferLinkData
    {
        /// <summary>
        /// Keys are TypeNode instances, so lookups need the same instance unless TypeNode defines
        /// its own equality.
        /// </summary>
        public Dictionary<TypeNode, Dictionary<string, List<ElementId>>> LinkIds { get; }
            = new Dictionary<TypeNode, Dictionary<string, List<ElementId>>>();
        public Dictionary<TypeNode, int> Extra { get; } = new Dictionary<TypeNode, int>();
        public List<InterferLinkPart> Parts { get; } = new List<InterferLinkPart>();
        /// <summary>จำนวน element ใน link ทั้งหมด</summary>
        public int Count { get; set; }
        /// <summary>จำนวนไฟล์ link</summary>
        public int Files { get; set; }
    }

    /// <summary>
    /// หนึ่งระดับของต้นไม้ link ที่ flatten แล้ว (<see cref="InterferLinkData.Parts"/>).
    /// </summary>
    public class InterferLinkPart
    {
        public int Level { get; set; }
        public QUANOVIO.FilterPlus.Models.CategoryNode Category { get; set; }
        public QUANOVIO.FilterPlus.Models.FamilyNode Family { get; set; }
        public QUANOVIO.FilterPlus.Models.TypeNode Type { get; set; }
    }

    /// <summary>ความคืบหน้าของการตรวจ.</summary>
    public class InterferProgress
    {
        public int Done { get; set; }
        public int Total { get; set; }
        public int Found { get; set; }
        /// <summary>ชื่อขั้นตอนปัจจุบัน; empty = per-pair pass</summary>
        public string Phase { get; set; } = string.Empty;

        /// <summary>
        /// A Total of zero or less gives 0 instead of dividing by zero. Done 3 of Total 8 gives
        /// 37.5. The result is not clamped, so Done above Total gives more than 100.
        /// </summary>
        public double Percent => Total <= 0 ? 0 : Done * 100.0 / Total;
    }

    /// <summary>ผลของ FindInterference: list hit + สถานะ cancel/error + elapsed.</summary>
    public class InterferResult
    {
        /// <summary>
        /// Hits starts as an empty list, so it can be iterated without a null check even when the
        /// run was cancelled or failed.
        /// </summary>
        public List<InterferHit> Hits { get; set; } = new List<InterferHit>();
        public bool Cancelled { get; set; }
        public System.TimeSpan Elapsed { get; set; }
        public string Error { get; set; }
        /// <summary>ชื่อ document (ใช้เป็น title + filename ตอน Export)</summary>
        public string DocTitle { get; set; }
    }
}
