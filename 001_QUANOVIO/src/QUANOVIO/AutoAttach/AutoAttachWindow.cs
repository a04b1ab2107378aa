using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.Shared;

using Btn = System.Windows.Controls.Button;

namespace QUANOVIO.AutoAttach
{
    public class AttachOptions
    {
        public bool IncludeArchFloors;
        public bool SplitWall;
        public bool BeamTopInline;
        /// <summary>
        /// Both adjustments and linked models are on by default.
        /// </summary>
        public bool AdjustBottom = true, AdjustTop = true, IncludeLinks = true;
        /// <summary>
        /// MinHeightMm and MaxHeightMm default to 0.
        /// </summary>
        public double SplitToleranceMm = 100, MinHeightMm, MaxHeightMm;
        public double BandMm = 100000;           // نطاق البحث العامودي حول كل جدار
        /// <summary>
        /// A fraction from 0 to 1; 0.6 means 60 % coverage.
        /// </summary>
        public double CoverageThreshold = 0.6;   // تتطابق العناصر بتغطية من نفس الارتفاع
        public double MinDeltaMm = 1;            // تجاهل الفروقات الأصغر من هذا
        public double StepToleranceMm = 5;       // فروقات مراحل القبو/الميزانين تُسلَّم للجدار
        public int Samples = 25;                 // عينات أفقية مقاسة داخل كل جدار جزئياً
        public double MinSplitMm = 400;          // الحد الأدنى للجزء المقصوص عند التقسيم
        /// <summary>
        /// Kinds and LinkIds start null, unlike the level lists, which start empty.
        /// </summary>
        public HashSet<StructKind> Kinds;
        public List<ElementId> LinkIds;
        public bool HostNoStructure;             // لا منشأ مضيف على الجدار
        public List<double> BottomLevelElevs = new List<double>(); // طوابق على الجدار يُحدَّل قاعه إليها
        public List<double> TopLevelElevs = new List<double>();    // طوابق على الجدار يُحدَّل أعلاه إليها
        public double LevelTolMm = 50;           // تسامح مطابقة الارتفاع مع الطابق
    }

    public class AttachLinkInfo
    {
        public ElementId Id;
        public string Name;
        public List<LevelChoice> Levels = new List<LevelChoice>();
        /// <summary>
        /// Holds elevations, parallel to the level lists on AttachOptions.
        /// </summary>
        public List<double> CheckedBot = new List<double>(), CheckedTop = new List<double>();
    }

    public class LevelChoice
    {
        public string Name;
        /// <summary>
        /// In feet; Label passes it to ProjUnits.Len for display.
        /// </summary>
        public double ElevFt;
        public bool IsLink;
        public string LinkName;
        public bool IsChecked;
        public string Label => (IsLink && !string.IsNullOrEmpty(LinkName) ? Lang.T("ربط ", "Link ") + LinkName + " — " : "") + Name + "  (" + ProjUnits.Len(ElevFt, true);
    }

    public class WallOutcome
    {
        public ElementId WallId;
        public string Name;
        public bool BottomChanged, TopChanged;
        public double BottomDeltaMm, TopDeltaMm;
        public int Split;
        public string Skip;
    }

    /// <summary>نتيجة الأمر — العدادات + تفاصيل كل جدار + خطأ (إن وُجد).</summary>
    public class RunOutcome
    {
        /// <summary>
        /// Totals for the run; Items holds one entry per wall.
        /// </summary>
        public int Adjusted, Skipped, Structures;
        public List<WallOutcome> Items = new List<WallOutcome>();
        public string Error;
    }
}
