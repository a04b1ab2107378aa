/*
 * Runs one type-maker operation per Revit external event, picked by the Action property that the
 * UI sets before raising the event. Execute hands control to Dispatch, which routes to a loader or
 * processing step on the active document; each step fills its result properties and raises the
 * matching event so listeners can read them. Configuration such as Kind, FamilyId and the naming
 * options lives in fields shared across calls, so LoadTypes depends on a FamilyId chosen from the
 * list that LoadFamilies produced. BuildName and SanitizeName turn member dimensions and naming
 * options into a type name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Beam;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoStructure
{
    public partial class TypeMakerHandler : IExternalEventHandler
    {
        private TypeMakerAction action;
        private TypeMemberKind kind;
        private ElementId familyId;
        private ElementId templateId;
        private string widthParam;
        private string depthParam;
        private string twParam;
        private string tfParam;
        private string steelDepthParam;
        private string steelWidthParam;
        private bool singleLine;
        private bool fromSchedule;
        private bool schedShape;
        private bool isHSection;
        private bool isSrc;
        private bool isRound;
        private string nameFloor;
        private bool nameFloorFront;
        private OtherFloorMode otherFloor;
        private Dictionary<string, double> heightOverrides;
        private string shapeOverride;
        private string cadFilePath;
        private Action familiesLoadedHandlers;
        private Action typesLoadedHandlers;
        private Action onClassified;
        private Action cadPickedHandlers;
        private Action analyzedHandlers;
        private Action<string> createdHandlers;
        private Action<string> errorHandlers;
        /// <summary>
        /// Level-name alternatives kept as a non-capturing group so the pattern can be embedded
        /// inside a larger expression.
        /// </summary>
        private const string levelPattern = @"(?:B\d+F?|-?\d+F?|P?H?\d*RF|PIT|PH\d*F?)";
        private Func<List<TypePlanRow>, bool> planConfirmer;

        public TypeMakerAction Action { get { return action; } set { action = value; } }
        public TypeMemberKind Kind { get { return kind; } set { kind = value; } }
        public short TextColor { get { return maxRetries; } set { maxRetries = value; } }
        public short LineColor { get { return lineColor; } set { lineColor = value; } }
        public short SteelColor { get { return selectedIndex; } set { selectedIndex = value; } }
        /// <summary>
        /// Picks the outline colour: SteelColor only for non-SRC H-section columns and beams, and
        /// only when SteelColor is zero or more; a negative SteelColor, or any other member, falls
        /// back to LineColor.
        /// </summary>
        private short OutlineColor
        {
            get
            {
                return ((Kind == TypeMemberKind.Column || Kind == TypeMemberKind.Beam)
                        && IsHSection && !IsSrc && SteelColor >= 0) ? SteelColor : LineColor;
            }
        }
        public HashSet<string> LastMade { get { return lastMade; } private set { lastMade = value; } }
        public ElementId FamilyId { get { return familyId; } set { familyId = value; } }
        public ElementId TemplateId { get { return templateId; } set { templateId = value; } }
        public string WidthParam { get { return widthParam; } set { widthParam = value; } }
        public string DepthParam { get { return depthParam; } set { depthParam = value; } }
        public string TwParam { get { return twParam; } set { twParam = value; } }
        public string TfParam { get { return tfParam; } set { tfParam = value; } }
        public string SteelDepthParam { get { return steelDepthParam; } set { steelDepthParam = value; } }
        public string SteelWidthParam { get { return steelWidthParam; } set { steelWidthParam = value; } }
        public List<TypeCandidate> ToCreate { get { return candidates; } set { candidates = value; } }
        public bool SingleLine { get { return singleLine; } set { singleLine = value; } }
        public short StructColor { get { return defaultRetries; } set { defaultRetries = value; } }
        public short LeaderColor { get { return lastIndex; } set { lastIndex = value; } }
        public bool FromSchedule { get { return fromSchedule; } set { fromSchedule = value; } }
        public short LevelColor { get { return levelColor; } set { levelColor = value; } }
        public bool SchedShape { get { return schedShape; } set { schedShape = value; } }
        public bool IsHSection { get { return isHSection; } private set { isHSection = value; } }
        public bool IsSrc { get { return isSrc; } private set { isSrc = value; } }
        public bool IsRound { get { return isRound; } private set { isRound = value; } }
        public string NameSep { get { return defaultPrefix; } set { defaultPrefix = value; } }
        public string NameX { get { return defaultSuffix; } set { defaultSuffix = value; } }
        public bool NameSpaces { get { return includeUnnamed; } set { includeUnnamed = value; } }
        public string NameFloor { get { return nameFloor; } set { nameFloor = value; } }
        public bool NameSize { get { return autoSelect; } set { autoSelect = value; } }
        public bool NameFloorFront { get { return nameFloorFront; } set { nameFloorFront = value; } }
        public OtherFloorMode OtherFloor { get { return otherFloor; } set { otherFloor = value; } }
        public string FloorRangeSep { get { return currentPrefix; } set { currentPrefix = value; } }
        public string ShapeOverride { get { return shapeOverride; } set { shapeOverride = value; } }
        /// <summary>
        /// True only for columns whose ShapeOverride is exactly "SRC"; the comparison is ordinal,
        /// so "src" does not match.
        /// </summary>
        public bool IsRoundSrc
        {
            get
            {
                return Kind == TypeMemberKind.Column && ShapeOverride == "SRC";
            }
        }
        public HashSet<string> LastExisting { get { return familyNames; } private set { familyNames = value; } }
        public string ActiveLevelName { get { return activeLevelName; } private set { activeLevelName = value; } }

        /// <summary>
        /// Dimensions are written in drawing units by FormatLength, and the branches are tried in
        /// order. Steel dimensions (sh and tw both positive) add a "-SA-" tail; otherwise tw and tf
        /// both positive means an H-section; then width x height, width only, or ⌀width when round.
        /// For example, with NameSpaces on, NameX "x", NameSep "-" and NameSize on, label "C1",
        /// floor "3F" and NameFloorFront off give "C1 - W x H （3F）", where W and H are the
        /// formatted lengths.
        /// </summary>
        public string BuildName(string label, double w, double h, double tw = 0, double tf = 0,
                                double sh = 0, double sb = 0, string floor = null, bool round = false)
        {
            // The separator is used around NameX, around NameSep and before or after the floor
            // tag, so a single setting controls all spacing.
            string sep = NameSpaces ? " " : "";
            string x = sep + NameX + sep;
            string dims;
            // Round members ignore h entirely, because the diameter comes from w.
            if (round && sh > 0 && tw > 0) dims = "⌀" + FormatLength(w) + "-SA-" + FormatLength(sh) + x + FormatLength(sb) + x + FormatLength(tw) + x + FormatLength(tf);
            else if (!round && sh > 0 && tw > 0) dims = FormatLength(w) + x + FormatLength(h) + "-SA-" + FormatLength(sh) + x + FormatLength(sb) + x + FormatLength(tw) + x + FormatLength(tf);
            else if (!round && tw > 0 && tf > 0)
            {
                // H形鋼は高さを先、次に幅。
                dims = FormatLength(h) + x + FormatLength(w) + x + FormatLength(tw) + x + FormatLength(tf);
            }
            else if (!round && h > 0) dims = FormatLength(w) + x + FormatLength(h);
            else if (!round) dims = FormatLength(w);
            else dims = "⌀" + FormatLength(w);
            // With NameSize off, the name is just the label and all dimension text is dropped.
            string name = NameSize ? label + sep + NameSep + sep + dims : label;
            // An explicit floor argument wins over the NameFloor setting, and whitespace-only
            // values count as absent, so no empty brackets appear.
            string f = !string.IsNullOrWhiteSpace(floor) ? floor.Trim()
                     : !string.IsNullOrWhiteSpace(NameFloor) ? NameFloor.Trim() : null;
            // The floor goes in full-width parentheses, either before or after the rest of the
            // name.
            if (f != null) name = NameFloorFront ? "（" + f + "）" + sep + name : name + sep + "（" + f + "）";
            // Sanitizing runs last, so characters that come from the label, separators or floor
            // text are also cleaned.
            return SanitizeName(name);
        }

        /// <summary>
        /// Removes or replaces characters that are not wanted in type names: ':' ';' '?' '\\' '`'
        /// '|' are dropped, both tildes become '-', opening brackets become '(' and closing ones
        /// become ')'. For example "G1[2]~3F" becomes "G1(2)-3F". Null or empty input is returned
        /// as it is, and the result is trimmed.
        /// </summary>
        internal static string SanitizeName(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case ':': case ';': case '?': case '\\': case '`': case '|': continue;
                    case '~': case '～': sb.Append('-'); continue;
                    case '<': case '[': case '{': sb.Append('('); continue;
                    case '>': case ']': case '}': sb.Append(')'); continue;
                }
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        public List<NamedId> Families { get { return families; } private set { families = value; } }
        public List<NamedId> Types { get { return symbols; } private set { symbols = value; } }
        public List<string> LengthParams { get { return labels; } private set { labels = value; } }
        public Dictionary<string, string> ParamGroup { get { return labelByKey; } private set { labelByKey = value; } }
        public string DimensionGroupLabel { get { return dimensionGroupLabel; } private set { dimensionGroupLabel = value; } }
        public List<TypeCandidate> Candidates { get { return candidates2; } private set { candidates2 = value; } }
        public string CadFileName { get { return cadFileName; } private set { cadFileName = value; } }
        /// <summary>
        /// A CAD file counts as chosen only while cadFilePath is not null.
        /// </summary>
        public bool HasCad { get { return cadFilePath != null; } }
        public List<string> ScheduleFiles { get { return scheduleFiles; } set { scheduleFiles = value; } }
        public string Diag { get { return diag; } private set { diag = value; } }

        // 寸法はCAD図面単位へ換算して書式化する。
        private static string FormatLength(double value)
        {
            // Converts using the shared activeMmPerUnit scale, then formats with a format string
            // from resources; the invariant culture keeps '.' as the decimal mark whatever the
            // user's locale.
            return CadUnits.ToDrawing(value, activeMmPerUnit).ToString(Resources.Strings.ace(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every event stores its subscribers in a private delegate field, and the handlers invoke
        /// those fields with ?. so steps work with no subscribers.
        /// </summary>
        public event Action FamiliesLoaded { add { familiesLoadedHandlers += value; } remove { familiesLoadedHandlers -= value; } }
        public event Action TypesLoaded { add { typesLoadedHandlers += value; } remove { typesLoadedHandlers -= value; } }
        public event Action ParamsLoaded { add { onClassified += value; } remove { onClassified -= value; } }
        public event Action CadPicked { add { cadPickedHandlers += value; } remove { cadPickedHandlers -= value; } }
        public event Action Analyzed { add { analyzedHandlers += value; } remove { analyzedHandlers -= value; } }
        public event Action<string> Created { add { createdHandlers += value; } remove { createdHandlers -= value; } }
        public event Action<string> ErrorOccurred { add { errorHandlers += value; } remove { errorHandlers -= value; } }

        public string GetName() { return "QUANOVIO.R2027\u65ad\u9762\u30bf\u30a4\u30d7\u4f5c\u6210"; }

        /// <summary>
        /// Revit calls this on its API thread after the event is raised. Any exception from
        /// Dispatch is passed to ErrorOccurred as its message, and the inner empty catch stops an
        /// exception thrown by a subscriber from escaping back into Revit.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try { Dispatch(app); }
            catch (Exception ex) { try { errorHandlers?.Invoke(ex.Message); } catch { } }
        }

        private void Dispatch(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            // Without an active document there is nothing to query, so the error is reported and
            // no step runs.
            if (uidoc == null) { errorHandlers?.Invoke(Lang.T("アクティブなドキュメントがありません", "No active document")); return; }
            Document doc = uidoc.Document;

            // Action values not listed here do nothing and raise no event.
            switch (Action)
            {
                case TypeMakerAction.LoadFamilies:
                    LoadFamilies(doc);
                    break;
                case TypeMakerAction.LoadTypes:
                    LoadTypes(doc);
                    break;
                case TypeMakerAction.LoadParams:
                    ClassifyTemplate(doc);
                    break;
                case TypeMakerAction.PickCAD:
                    PickCadFile(uidoc);
                    break;
                case TypeMakerAction.Analyze:
                    ImportCandidates(doc);
                    break;
                case TypeMakerAction.Create:
                    CreateOrUpdateTypes(doc);
                    break;
            }
        }

        /// <summary>
        /// Any kind other than Beam or Footing maps to structural columns, including Wall;
        /// LoadFamilies deals with Wall before calling this.
        /// </summary>
        private static BuiltInCategory GetCategory(TypeMemberKind kind)
        {
            switch (kind)
            {
                case TypeMemberKind.Beam: return BuiltInCategory.OST_StructuralFraming;
                case TypeMemberKind.Footing: return BuiltInCategory.OST_StructuralFoundation;
                default: return BuiltInCategory.OST_StructuralColumns;
            }
        }

        private void LoadFamilies(Document doc)
        {
            try
            {
                // The level of the active view is used when there is one; a view without a level,
                // or any exception while reading it, leaves an empty string instead of null.
                ActiveLevelName = doc.ActiveView?.GenLevel?.Name ?? "";
            }
            catch
            {
                ActiveLevelName = "";
            }
            if (Kind == TypeMemberKind.Wall)
            {
                // Walls have no loadable family, so one placeholder entry with an invalid id
                // stands in for the family choice and LoadTypes lists wall types instead.
                Families = new List<NamedId>
                {
                    new NamedId { Name = Lang.T(Resources.Strings.CSS(), Resources.Strings.aDv()), Id = ElementId.InvalidElementId }
                };
            }
            else
            {
                // The family's category id is compared as a number with the built-in category's
                // enum value, which works because built-in category ids equal those negative enum
                // values.
                long categoryId = (long)GetCategory(Kind);
                Families = new FilteredElementCollector(doc).OfClass(typeof(Family))
                    .Cast<Family>()
                    .Where(fam => fam.FamilyCategory != null && fam.FamilyCategory.Id.Value == categoryId)
                    .OrderBy(fam => fam.Name, NaturalStringComparer.Instance)
                    .Select(fam => new NamedId { Name = fam.Name, Id = fam.Id })
                    .ToList();
            }
            familiesLoadedHandlers?.Invoke();
        }

        private void LoadTypes(Document doc)
        {
            if (Kind == TypeMemberKind.Wall)
            {
                // Only basic walls are listed; curtain and stacked wall types are left out.
                Types = new FilteredElementCollector(doc).OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .Where(wt => wt.Kind == WallKind.Basic)
                    .OrderBy(wt => wt.Name, NaturalStringComparer.Instance)
                    .Select(wt => new NamedId { Name = wt.Name, Id = wt.Id })
                    .ToList();
            }
            else
            {
                // A null FamilyId, or an id that does not resolve to a Family, produces an empty
                // list instead of an error.
                Family family = FamilyId != null ? doc.GetElement(FamilyId) as Family : null;
                Types = family == null
                    ? new List<NamedId>()
                    : family.GetFamilySymbolIds()
                        .Select(id => doc.GetElement(id) as FamilySymbol)
                        .Where(sym => sym != null)
                        .OrderBy(sym => sym.Name, NaturalStringComparer.Instance)
                        .Select(sym => new NamedId { Name = sym.Name, Id = sym.Id })
                        .ToList();
            }
            // TypesLoaded is raised even when the list is empty, so listeners can clear any
            // earlier selection.
            typesLoadedHandlers?.Invoke();
        }
    }
}
