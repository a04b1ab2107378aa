/*
 * Holds one set of IFC export choices, turns them into Revit IFCExportOptions, loads them from a
 * Revit setup JSON, and keeps them in a key=value file between sessions. Build reads the current
 * property values each time it is called, so ApplyRevitSetup or Load only have to change
 * properties before the next export. In LowSpec mode Build ignores almost every property and
 * writes a fixed set of light options. In Custom mode it maps each property to a named option,
 * clamping or filtering some values first. Save and Load walk the public properties by reflection,
 * so a new read/write property is stored and restored without further code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QUANOVIO.Shared;
using QUANOVIO.IssueRecord.Utils;

namespace QUANOVIO.AutoDetach.Models
{
    /// <summary>IFC 내보내기 설정. 렉 최소화(LowSpec) / 사용자 설정(Custom)</summary>
    public class IfcExportSettings
    {
        public enum ExportMode { LowSpec, Custom }

        /// <summary>
        /// Starts as LowSpec; ApplyRevitSetup switches it to Custom once it applies at least one
        /// value, and in LowSpec Build ignores the detailed properties below.
        /// </summary>
        public ExportMode Mode { get; set; } = ExportMode.LowSpec;

        // 통합 실행: 내보내기 전에 연동 모델 폴더를 스캔해 새 연동 문서(.rvt/.rv?/.rfa)를 로드.
        public string OutputFolder { get; set; }
        public string ScanFolder { get; set; }

        public bool SplitOnFailure { get; set; } = true;
        // 내보내기 전에 무조건 스플릿한 뒤 실행("스플릿 껐다 켜기" 동작) — 됐다 안 됐다를 줄임
        public bool AlwaysSplit { get; set; } = false;
        public string SplitParam { get; set; }
        // '스플릿 제외' 의도적 제외 목록(콤마 구분, 대소문자 구분)
        public string ExcludeValues { get; set; }
        /// <summary>
        /// Builds a fresh set on each call: splits on commas, trims each entry and drops blank
        /// ones, comparing case-sensitively; for example "A, B,,a" gives {"A","B","a"}, and a null
        /// or empty string gives an empty set.
        /// </summary>
        public System.Collections.Generic.HashSet<string> ExcludeSet()
            => new System.Collections.Generic.HashSet<string>(
                (ExcludeValues ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).Where(s => s.Length > 0),
                StringComparer.Ordinal);
        // 이미 내보낸 IFC는 덮어쓰지 않음(현재 문서 이름과 동일한 하위폴더·파일만 스킵; 통합모델 이름 변경과 무관)
        public bool SkipExisting { get; set; } = true;

        // 저사양 기본 + 렉 원인 항목 OFF
        public string IfcVersion { get; set; } = IFCVersion.IFC2x3.ToString();
        /// <summary>
        /// Only the values 1 to 3 change the file extension; any other value, including 0, yields
        /// ".ifc".
        /// </summary>
        public int FileType { get; set; } = 0;                 // 0=IFC
        public string PhaseName { get; set; }                  // null=설계 도면 상태
        /// <summary>
        /// Build clamps this to 0–2 before handing it to Revit, so 5 becomes 2 and -1 becomes 0.
        /// </summary>
        public int SpaceBoundaries { get; set; } = 0;          // 0=None
        /// <summary>
        /// Passed to Revit as its decimal text; only ApplyRevitSetup clamps it, to 0–5.
        /// </summary>
        public int SitePlacement { get; set; } = 0;            // 0=Project location
        public bool SplitWallsColumnsByLevel { get; set; } = false;

        public bool IncludeSteelElements { get; set; } = true;       // Steel → Rebar 등
        public bool Export2DElements { get; set; } = false;

        public bool ExportLinkedFiles { get; set; } = false;
        public bool VisibleElementsOfCurrentView { get; set; } = false;
        public bool ExportRoomsInView { get; set; } = false;

        public bool RevitPropertySets { get; set; } = false;
        public bool IfcCommonPropertySets { get; set; } = true;
        public bool BaseQuantities { get; set; } = false;
        public bool MaterialPropertySets { get; set; } = false;
        public bool SchedulesAsPsets { get; set; } = false;
        public bool UserDefinedPsets { get; set; } = false;
        public string UserDefinedPsetsFile { get; set; }
        public bool UserDefinedParameterMapping { get; set; } = false;
        public string UserDefinedParameterMappingFile { get; set; }

        /// <summary>
        /// Written with invariant culture, so 0.5 is always sent as "0.5" and never as "0,5".
        /// </summary>
        public double LevelOfDetail { get; set; } = 0.5;

        public bool ExportPartsAsBuildingElements { get; set; } = false;
        public bool AllowMixedSolidModel { get; set; } = false;
        public bool UseActiveViewGeometry { get; set; } = false;
        public bool UseFamilyAndTypeNameForReference { get; set; } = false;
        public bool Use2DRoomBoundaryForVolume { get; set; } = false;
        public bool IncludeSiteElevation { get; set; } = false;
        public bool StoreIfcGuid { get; set; } = false;
        public bool ExportBoundingBox { get; set; } = false;
        public bool UseOnlyTriangulation { get; set; } = false;
        public bool UseTypeNameOnlyForIfcType { get; set; } = false;
        public bool UseVisibleRevitNameAsEntityName { get; set; } = false;
        public string ExcludeEntities { get; set; }

        // v1.3.3: 작업자별 리저브 시간(UI/CLI "HH:mm") — 업무 스케줄·리저브 타임스탬프 계산용
        public string ReserveTime { get; set; } = "00:00";

        /// <summary>
        /// Read-only, so Save skips it and it is never stored; in LowSpec it is ".ifc" whatever
        /// FileType holds.
        /// </summary>
        public string FileExtension
        {
            get
            {
                if (Mode == ExportMode.LowSpec) return ".ifc";
                switch (FileType)
                {
                    case 1: return ".ifcxml";
                    case 2: return ".ifczip";
                    case 3: return ".ifcPC";
                    default: return ".ifc";
                }
            }
        }

        /// <summary>Revit IFCExportOptions 생성</summary>
        public IFCExportOptions Build(Document doc, ElementId viewId)
        {
            // A fresh options object is built on every call, so nothing from an earlier export
            // carries over.
            var opts = new IFCExportOptions();

            // LowSpec always exports IFC2x3; in Custom a null IfcVersion is treated as IFC2x3 as
            // well.
            var versionSource = Mode == ExportMode.LowSpec
                ? IFCVersion.IFC2x3.ToString()
                : IfcVersion;
            // Enum.TryParse here is case-sensitive, so an unrecognised name such as "ifc4" falls
            // back to IFC2x3 rather than throwing.
            if (!Enum.TryParse(versionSource ?? nameof(IFCVersion.IFC2x3), out IFCVersion ver))
                if (!Enum.TryParse(nameof(IFCVersion.IFC2x3), out ver))
                    ver = IFCVersion.IFC2x3;
            opts.FileVersion = ver;

            // A null or invalid view id means no view filter at all, and the visible-elements
            // option is then sent as False.
            bool hasView = viewId != null && viewId != ElementId.InvalidElementId;
            if (hasView) opts.FilterViewId = viewId;

            SetIfc(opts, "IFCSettingVisibleElementsOfCurrentView", hasView);

            // LowSpec sets every option it controls and returns early, so none of the Custom
            // properties, phase lookup or exclude list reach Revit in this mode.
            if (Mode == ExportMode.LowSpec)
            {
                opts.ExportBaseQuantities = false;
                opts.SpaceBoundaryLevel = 0;
                opts.WallAndColumnSplitting = false;
                SetIfc(opts, "IFCSettingIFC", "0");
                SetIfc(opts, "IFCSettingUseRevitPropertySets", false);
                SetIfc(opts, "IFCSettingUseIFCCommonPropertySets", false);
                SetIfc(opts, "IFCSettingUseMaterialPropertySets", false);
                SetIfc(opts, "IFCSettingUseSchedulesAsPsets", false);
                SetIfc(opts, "IFCSettingUseUserDefinedPsets", false);
                SetIfc(opts, "IFCSettingUseParameterMapping", false);
                SetIfc(opts, "ExportInternalRevitPropertySets", false);
                SetIfc(opts, "IFCSettingExport2dComponentsasAnnotation", false);
                SetIfc(opts, "IFCSettingExportBoundingBox", false);
                SetIfc(opts, "IFCSettingExportRoomsinView", false);
                SetIfc(opts, "IFCSettingExportLinkedFiles", false);
                SetIfc(opts, "IFCSettingExportInstancePropertiesonlyVisibleElementsofCurrentView", false);
                SetIfc(opts, "IFCSettingIncludeSteelElementsasRebar", false);
                SetIfc(opts, "IFCSettingExportInternalRevitPropertySets", false);
                SetIfc(opts, "UseVisibleRevitNameAsEntityName", true);
                SetIfc(opts, "IFCSettingTessellationLevelOfDetail", "0");
                SetIfc(opts, "IFCSettingAllowMixedsolid", false);
                SetIfc(opts, "IFCSettingUseOnlyTriangulation", true);
                return opts;
            }

            // Custom mode starts here; each SetIfc call below maps one property to the Revit
            // option key of the same meaning.
            opts.ExportBaseQuantities = BaseQuantities;
            opts.SpaceBoundaryLevel = Math.Max(0, Math.Min(2, SpaceBoundaries));
            opts.WallAndColumnSplitting = SplitWallsColumnsByLevel;
            SetIfc(opts, "IFCSettingIFC", FileType.ToString());
            SetIfc(opts, "IFCSettingIFCLocation", SitePlacement.ToString());
            SetIfc(opts, "IFCSettingIncludeSteelElementsasRebar", IncludeSteelElements);

            // Only a phase found by a case-insensitive name match is passed; a blank or unknown
            // PhaseName leaves the option unset so Revit uses its own default.
            var phase = FindPhase(doc, PhaseName);
            if (phase != null) SetIfc(opts, "ExportSpecificPhaseId", GetIdValue(phase.Id));

            SetIfc(opts, "IFCSettingExport2dComponentsasAnnotation", Export2DElements);
            SetIfc(opts, "IFCSettingExportLinkedFiles", ExportLinkedFiles);
            SetIfc(opts, "IFCSettingExportRoomsinView", ExportRoomsInView);
            SetIfc(opts, "IFCSettingUseRevitPropertySets", RevitPropertySets);
            SetIfc(opts, "IFCSettingUseIFCCommonPropertySets", IfcCommonPropertySets);
            SetIfc(opts, "IFCSettingUseMaterialPropertySets", MaterialPropertySets);
            SetIfc(opts, "IFCSettingUseSchedulesAsPsets", SchedulesAsPsets);
            // The user-defined property set option is switched on only when a file path is also
            // given, so a true flag with a blank path exports without them.
            SetIfc(opts, "IFCSettingUseUserDefinedPsets", UserDefinedPsets && !string.IsNullOrWhiteSpace(UserDefinedPsetsFile));
            if (UserDefinedPsets && !string.IsNullOrWhiteSpace(UserDefinedPsetsFile))
                SetIfc(opts, "IFCSettingUserDefinedPsets", UserDefinedPsetsFile);
            // Same rule as the property sets: mapping is enabled only with a non-blank file path.
            SetIfc(opts, "IFCSettingUseParameterMapping", UserDefinedParameterMapping && !string.IsNullOrWhiteSpace(UserDefinedParameterMappingFile));
            if (UserDefinedParameterMapping && !string.IsNullOrWhiteSpace(UserDefinedParameterMappingFile))
                SetIfc(opts, "IFCSettingParameterMapping", UserDefinedParameterMappingFile);
            // Invariant culture keeps the decimal point stable across system locales.
            SetIfc(opts, "IFCSettingTessellationLevelOfDetail", LevelOfDetail.ToString(CultureInfo.InvariantCulture));
            SetIfc(opts, "IFCSettingExportPartsAsBuildingElements", ExportPartsAsBuildingElements);
            SetIfc(opts, "IFCSettingAllowMixedsolid", AllowMixedSolidModel);
            // Active-view-only geometry needs a view; without one this is forced to False even if
            // the property is true.
            SetIfc(opts, "IFCSettingExportActiveViewGeometryOnly", UseActiveViewGeometry && hasView);
            SetIfc(opts, "IFCSettingUseFamilyandTypeName", UseFamilyAndTypeNameForReference);
            SetIfc(opts, "IFCSettingUse2DRoomBoundaryForVolume", Use2DRoomBoundaryForVolume);
            SetIfc(opts, "IFCSettingSiteLocalPlacement", IncludeSiteElevation);
            SetIfc(opts, "IFCSettingStoreIFCGUID", StoreIfcGuid);
            SetIfc(opts, "IFCSettingExportBoundingBox", ExportBoundingBox);
            SetIfc(opts, "IFCSettingUseOnlyTriangulation", UseOnlyTriangulation);
            SetIfc(opts, "IFCSettingUseTypeNameforTypecmb", UseTypeNameOnlyForIfcType);
            SetIfc(opts, "IFCSettingUseVisibleRevitNameforEntityName", UseVisibleRevitNameAsEntityName);
            // Commas, semicolons and spaces all separate entries, and the result is joined with
            // semicolons; "IfcWall, IfcSlab" is sent as "IfcWall;IfcSlab".
            if (!string.IsNullOrWhiteSpace(ExcludeEntities))
                SetIfc(opts, "IFCSettingExcludeentitylist",
                    string.Join(";", ExcludeEntities.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)));

            return opts;
        }

        /// <summary>
        /// Writes booleans as "True"/"False" and swallows any exception from AddOption, so one
        /// rejected key does not stop the other options from being set.
        /// </summary>
        private static void SetIfc(IFCExportOptions opts, string key, bool value)
        {
            try { opts.AddOption(key, value ? "True" : "False"); } catch { }
        }
        /// <summary>
        /// A null value is sent as an empty string; exceptions are swallowed as in the bool
        /// overload.
        /// </summary>
        private static void SetIfc(IFCExportOptions opts, string key, string value)
        {
            try { opts.AddOption(key, value ?? ""); } catch { }
        }

        /// <summary>
        /// Converts the id to text through ElementIdHelper so it can be passed as an option value.
        /// </summary>
        private static string GetIdValue(ElementId id)
        {
            return ElementIdHelper.GetValue(id).ToString();
        }

        /// <summary>
        /// Returns the first phase whose name matches ignoring case, or null when the document is
        /// null, the name is blank, nothing matches, or reading the phases throws.
        /// </summary>
        private static Phase FindPhase(Document doc, string name)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                foreach (Phase p in doc.Phases)
                    if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            }
            catch { }
            return null;
        }

        /// <summary>Revit에 실제 등록된 IFC 버전 목록</summary>
        public static List<string> KnownVersions()
        {
            // Lists every IFCVersion name except Default; if reading the enum fails, only IFC2x3
            // and IFC4 are offered.
            try
            {
                return Enum.GetNames(typeof(IFCVersion))
                    .Where(v => v != nameof(IFCVersion.Default))
                    .ToList();
            }
            catch { return new List<string> { nameof(IFCVersion.IFC2x3), nameof(IFCVersion.IFC4) }; }
        }

        /// <summary>콤보에 보여줄 표시 라벨 (내부값은 Revit enum 이름)</summary>
        public static string VersionLabel(string v)
        {
            // Names with no case here are returned unchanged, so any version Revit adds still
            // shows its enum name.
            switch (v)
            {
                case "IFC2x3": return "IFC 2x3 Coordination View 2.0";
                case "IFC2x2": return "IFC 2x2";
                case "IFC4": return "IFC 4";
                case "IFC2x3BFM": return "IFC 2x3 Basin FM Handover View 1.0";
                case "IFC2x3FM": return "IFC 2x3 BCA Singapore FM Handover";
                case "IFC2x3CV2": return "IFC 2x3 Vietnam BIM Guideline for Road Design";
                case "IFCBCA": return "IFC BCA Singapore e-Double Star";
                case "IFC2x3CV1": return "IFC 2x3 Taiwan BIM Model Submission v4.1";
                case "Default": return "Default";
                default: return v;
            }
        }

        /// <summary>Revit 보관함 세팅(JSON) 적용.
        /// Build()가 매 내보내기마다 이 객체 기준으로 옵션을 만들므로, 여기서 값만 갈아끼우면 세팅 변경이 그대로 반영된다.
        /// </summary>
        public int ApplyRevitSetup(string json, out string setupName)
        {
            // Counts every setting taken from the JSON; the caller gets this count, and a count of
            // zero leaves Mode untouched.
            int applied = 0;
            setupName = null;
            // JToken.Parse is not guarded, so malformed JSON throws to the caller before any
            // property is changed.
            JToken root = JToken.Parse(json);
            // Accepts either a single object or an array, using the first object in the array; any
            // other root returns 0.
            JObject o = root as JObject ?? (root as JArray)?.OfType<JObject>().FirstOrDefault();
            if (o == null) return 0;

            // Property names are matched ignoring case and the first match wins.
            JToken T(string name) => o.Properties()
                .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
            // Returns null only when the key is missing; true for a JSON true, a non-zero integer,
            // or the text "1" or "true", and false for any other value, so "yes" counts as false.
            bool? B(string name)
            {
                var t = T(name);
                if (t == null) return null;
                if (t.Type == JTokenType.Boolean) return (bool)t;
                if (t.Type == JTokenType.Integer) return (long)t != 0;
                string s = t.ToString();
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            // Parses the token's text; a missing key or non-integer text gives null and the
            // property keeps its value.
            int? I(string name)
            {
                var t = T(name);
                if (t == null) return null;
                return int.TryParse(t.ToString(), out int v) ? (int?)v : null;
            }
            // Treats a missing key and a JSON null alike, both giving null.
            string Str(string name)
            {
                var t = T(name);
                return (t != null && t.Type != JTokenType.Null) ? t.ToString() : null;
            }

            setupName = Str("Name");

            // IFC 버전: Revit enum 이름(IFC2x3/IFC2x2/IFC4) 또는 enum 정수값
            var ver = T("SettingIFCversion");
            if (ver != null)
            {
                string name = null;
                // An integer is turned into its enum name; a number with no matching name gives
                // null and is ignored.
                if (int.TryParse(ver.ToString(), out int n))
                {
                    try { name = Enum.GetName(typeof(IFCVersion), n); } catch { }
                }
                else name = ver.ToString();
                // Only names in KnownVersions are accepted, so "Default" or an unknown name leaves
                // IfcVersion unchanged.
                if (!string.IsNullOrEmpty(name) && KnownVersions().Contains(name)) { IfcVersion = name; applied++; }
            }
            int? fileType = I("IFCSettingIFC");
            // Out-of-range values are clamped rather than rejected: 7 becomes 3, -2 becomes 0.
            if (fileType.HasValue) { FileType = Math.Max(0, Math.Min(3, fileType.Value)); applied++; }
            int? sb = I("IFCSettingIFCSupace");          // Revit 원본 오타 'IFCSupace' 유지
            if (sb.HasValue) { SpaceBoundaries = Math.Max(0, Math.Min(2, sb.Value)); applied++; }
            int? sp = I("IFCSettingIFCLocation");
            if (sp.HasValue) { SitePlacement = Math.Max(0, Math.Min(5, sp.Value)); applied++; }

            // Each key found in the JSON both sets its property and adds one to the applied count;
            // missing keys are skipped.
            void ApplyBool(string name, Action<bool> setter) { var b = B(name); if (b != null) { setter(b.Value); applied++; } }
            ApplyBool("IFCSettingSpliteWallAcrossStories", v => SplitWallsColumnsByLevel = v);
            ApplyBool("IFCSettingIncludeSteelElementsasRebar", v => IncludeSteelElements = v);
            ApplyBool("IFCSettingExport2dComponentsasAnnotation", v => Export2DElements = v);
            ApplyBool("IFCSettingExportLinkedFiles", v => ExportLinkedFiles = v);
            ApplyBool("IFCSettingExportRoomsinView", v => ExportRoomsInView = v);
            ApplyBool("IFCSettingUseRevitPropertySets", v => RevitPropertySets = v);
            ApplyBool("IFCSettingUseIFCCommonPropertySets", v => IfcCommonPropertySets = v);
            ApplyBool("IFCSettingUseBaseQuantities", v => BaseQuantities = v);
            ApplyBool("IFCSettingUseMaterialPropertySets", v => MaterialPropertySets = v);
            ApplyBool("IFCSettingUseSchedulesAsPsets", v => SchedulesAsPsets = v);
            ApplyBool("IFCSettingUseUserDefinedPsets", v => UserDefinedPsets = v);
            // A blank path never overwrites an existing one, and the path does not add to the
            // applied count.
            string psetsFile = Str("IFCSettingUserDefinedPsets");
            if (!string.IsNullOrWhiteSpace(psetsFile)) UserDefinedPsetsFile = psetsFile;
            ApplyBool("IFCSettingUseParameterMapping", v => UserDefinedParameterMapping = v);
            string paramFile = Str("IFCSettingParameterMapping");
            if (!string.IsNullOrWhiteSpace(paramFile)) UserDefinedParameterMappingFile = paramFile;

            // Any numeric style is accepted with invariant culture, so "0.75" parses but "0,75"
            // does not and leaves LevelOfDetail unchanged.
            var lod = T("IFCSettingTessellationLevelOfDetail");
            if (lod != null && double.TryParse(lod.ToString(), NumberStyles.Any,
                CultureInfo.InvariantCulture, out double dv)) { LevelOfDetail = dv; applied++; }

            ApplyBool("IFCSettingExportPartsAsBuildingElements", v => ExportPartsAsBuildingElements = v);
            ApplyBool("IFCSettingAllowMixedsolid", v => AllowMixedSolidModel = v);
            ApplyBool("IFCSettingExportActiveViewGeometryOnly", v => UseActiveViewGeometry = v);
            ApplyBool("IFCSettingUseFamilyandTypeName", v => UseFamilyAndTypeNameForReference = v);
            ApplyBool("IFCSettingUse2DRoomBoundaryForVolume", v => Use2DRoomBoundaryForVolume = v);
            ApplyBool("IFCSettingSiteLocalPlacement", v => IncludeSiteElevation = v);
            ApplyBool("IFCSettingStoreIFCGUID", v => StoreIfcGuid = v);
            ApplyBool("IFCSettingExportBoundingBox", v => ExportBoundingBox = v);
            ApplyBool("IFCSettingUseOnlyTriangulation", v => UseOnlyTriangulation = v);
            ApplyBool("IFCSettingUseTypeNameforTypecmb", v => UseTypeNameOnlyForIfcType = v);
            ApplyBool("IFCSettingUseVisibleRevitNameforEntityName", v => UseVisibleRevitNameAsEntityName = v);
            // A present key counts even when empty, which clears ExcludeEntities; entries are
            // split on semicolons or commas, trimmed and rejoined with semicolons.
            string excl = Str("IFCSettingExcludeentitylist");
            if (excl != null)
            {
                ExcludeEntities = string.Join(";", excl.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
                applied++;
            }

            // A setup that matched nothing leaves Mode as it was, so a LowSpec instance stays
            // LowSpec.
            if (applied > 0) Mode = ExportMode.Custom;
            return applied;
        }

        /// <summary>
        /// Lives under the user's roaming application data folder, so each user has their own copy.
        /// </summary>
        public static string SettingsPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ppap.mep", "revit-auto-detach", "export.ini");
            }
        }

        /// <summary>
        /// Writes one Name=value line per public property that has both getter and setter; every
        /// error is swallowed, so a failed save leaves no trace for the caller.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                var lines = new List<string>();
                foreach (var p in typeof(IfcExportSettings).GetProperties())
                {
                    if (!p.CanWrite || !p.CanRead) continue;
                    var raw = p.GetValue(this, null);
                    // Null becomes an empty string, doubles use invariant culture, and the enum is
                    // written as its integer so Load can parse it back; booleans come out as
                    // "True"/"False".
                    string val = raw == null ? "" :
                        raw is double ? ((double)raw).ToString(CultureInfo.InvariantCulture) :
                        raw is Enum ? Convert.ToInt32(raw).ToString() : raw.ToString();
                    // Line breaks are removed so a value can never spill into a second line and be
                    // read as another key.
                    lines.Add(p.Name + "=" + val.Replace("\r", "").Replace("\n", ""));
                }
                // The file is written as UTF-8 with a byte order mark.
                QUANOVIO.Shared.SafeFile.WriteAllLines(SettingsPath, lines, new System.Text.UTF8Encoding(true));
            }
            catch { }
        }

        /// <summary>
        /// Always returns an object: defaults when the file is missing or unreadable, and
        /// per-property defaults for any line that fails to parse.
        /// </summary>
        public static IfcExportSettings Load()
        {
            var s = new IfcExportSettings();
            try
            {
                if (!File.Exists(SettingsPath)) return s;
                var props = typeof(IfcExportSettings).GetProperties().ToDictionary(p => p.Name);
                foreach (var raw in File.ReadAllLines(SettingsPath))
                {
                    // Splits at the first '=' only, so values may contain '='; lines with no '='
                    // or with an empty key are skipped.
                    int idx = raw.IndexOf('=');
                    if (idx <= 0) continue;
                    string key = raw.Substring(0, idx);
                    string val = raw.Substring(idx + 1);
                    // Unknown or read-only keys are ignored, so files written with other property
                    // sets still load.
                    if (!props.TryGetValue(key, out var p) || !p.CanWrite) continue;
                    try
                    {
                        // Only "true", "True" or "1" give true; any other text, including an empty
                        // value, sets false.
                        if (p.PropertyType == typeof(bool)) p.SetValue(s, val == "true" || val == "True" || val == "1", null);
                        else if (p.PropertyType == typeof(int)) { if (int.TryParse(val, out int v)) p.SetValue(s, v, null); }
                        else if (p.PropertyType == typeof(double)) { if (double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out double v)) p.SetValue(s, v, null); }
                        else if (p.PropertyType == typeof(ExportMode)) { if (int.TryParse(val, out int v)) p.SetValue(s, (ExportMode)v, null); }
                        else if (p.PropertyType == typeof(string)) p.SetValue(s, val.Length == 0 ? null : val, null);
                    }
                    catch { }
                }
            }
            catch { }
            // An empty string value loads as null, matching how Save writes null.
            return s;
        }
    }
}
