/*
 * Holds the settings for one unattended chained pass: a load stage chosen by LoadSource, native
 * schedule creation driven by ScheduleJobs, and inline Excel export and import stages, each with
 * its own material-takeoff flag. The derived properties (DoLoad, EffectiveProfileEntries,
 * IsMultiProfile, AnyStep, StepCount) compute the run shape from these fields. Serialize writes
 * the plan as a line-based key=value manifest, and Deserialize reads it back, then normalizes it
 * so that only fields matching the chosen LoadSource survive and stages lacking required inputs
 * are switched off. Validate is a separate check run on a live plan and returns the first problem
 * found, or null when the plan is ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    /// <summary>
    /// A chained, unattended ScheduleLoader pass definition; persisted as a key=value manifest. Covers both
    /// single-profile and multi-profile passes.<br/>
    /// LoadSource selects the load (Screen / Profile / Schedules / ProfileFile); ScheduleJobs drives native
    /// schedule creation as one ordered list; item (material-takeoff) mode is a per-stage flag
    /// (LoadIsMto for a profile load, ScheduleIsMaterialTakeoff for a created schedule); the inline Excel
    /// stages carry their own per-stage flags too.
    /// </summary>
    public class ReservationPlan
    {
        /// <summary>
        /// The numeric order matters: Serialize stores the value as an int, and Deserialize accepts
        /// only 0 through ProfileFile (4), so inserting or reordering members changes what stored
        /// manifests mean.
        /// </summary>
        public enum LoadSourceKind { None, Screen, Profile, Schedules, ProfileFile }

        /// <summary>
        /// None means no load stage; every other value turns DoLoad on.
        /// </summary>
        public LoadSourceKind LoadSource { get; set; } = LoadSourceKind.None;
        // True whenever a load stage is chained. Expressed through LoadSource — no separate flag/field.
        public bool DoLoad => LoadSource != LoadSourceKind.None;
        // Item (material-takeoff, 引残) mode for the load stage.
        public bool LoadIsMto { get; set; } = false;

        // The saved/system profile to load.
        public string LoadProfileName { get; set; }
        // A saved .xml profile file (LoadProfileFilePath + LoadProfileFileEntry). One file can carry several
        // profile entries — LoadProfileFileEntries is the ordered list of them, LoadProfileFileEntry kept as
        // the single-entry convenience.
        public string LoadProfileFilePath { get; set; }
        /// <summary>
        /// Used only when LoadProfileFileEntries is empty, as a one-element fallback in
        /// EffectiveProfileEntries.
        /// </summary>
        public string LoadProfileFileEntry { get; set; }
        public List<string> LoadProfileFileEntries { get; set; } = new List<string>();
        // Several profiles chained sequentially. Empty/one-element = the single-profile path above.
        public List<string> LoadProfileNames { get; set; } = new List<string>();
        // The entry list for the current LoadSource: LoadScheduleNames for Schedules, LoadProfileNames
        // (or the single LoadProfileName) for Profile, otherwise the profile-file entries.
        public List<string> EffectiveProfileEntries
        {
            // Picks the list by source and falls back to a new single-element or empty list. When
            // a stored list is non-empty, that same instance is returned, so changes to the result
            // change the plan.
            get
            {
                // Schedules never falls back to the single-name fields.
                if (LoadSource == LoadSourceKind.Schedules)
                    return LoadScheduleNames ?? new List<string>();
                if (LoadSource == LoadSourceKind.Profile)
                {
                    // A non-empty LoadProfileNames takes priority; for example, Names=[A,B]
                    // together with LoadProfileName=C yields [A,B].
                    if (LoadProfileNames != null && LoadProfileNames.Count > 0) return LoadProfileNames;
                    return string.IsNullOrEmpty(LoadProfileName)
                        ? new List<string>()
                        : new List<string> { LoadProfileName };
                }
                // Screen, None and ProfileFile all reach this branch, so for Screen or None it
                // still reports any profile-file entries that are set.
                if (LoadProfileFileEntries != null && LoadProfileFileEntries.Count > 0) return LoadProfileFileEntries;
                return string.IsNullOrEmpty(LoadProfileFileEntry)
                    ? new List<string>()
                    : new List<string> { LoadProfileFileEntry };
            }
        }
        public bool IsMultiProfile
        {
            get
            {
                // LoadSchedulesEach has no setter and is initialized to true, so in practice two
                // or more picked schedules make a multi-pass run.
                if (LoadSource == LoadSourceKind.Schedules) return LoadSchedulesEach && LoadScheduleNames != null && LoadScheduleNames.Count > 1;
                return (LoadSource == LoadSourceKind.ProfileFile || LoadSource == LoadSourceKind.Profile) && EffectiveProfileEntries.Count > 1;
            }
        }

        // The picked existing schedules to load.
        public List<string> LoadScheduleNames { get; set; } = new List<string>();
        // Item (material-takeoff / 引残) mode for ALL picked schedules.
        public bool LoadScheduleIsMto { get; set; } = false;
        // Each picked schedule is loaded and chained on its own.
        public bool LoadSchedulesEach { get; } = true;

        // After loading, also save the loaded combination as a saved profile.
        public bool SaveProfileAfterLoad { get; set; } = false;
        /// <summary>
        /// Paired with SaveProfileAfterLoad; this class stores it but does not check it in
        /// Validate.
        /// </summary>
        public string SaveProfileName { get; set; }
        public bool PreloadAfterSave { get; set; } = false;

        // ----- Native schedule creation — an ordered list of jobs, one per schedule to create, each with
        // its own name/categories/fieldNames.
        public List<CreateNativeScheduleHandler.ScheduleJob> ScheduleJobs { get; set; }
            = new List<CreateNativeScheduleHandler.ScheduleJob>();
        /// <summary>
        /// Deserialize forces this off when no jobs were read or when the source is Schedules.
        /// </summary>
        public bool DoNativeSchedule { get; set; }
        /// <summary>
        /// Serialized as its int value; Deserialize accepts only 0 to 2 and otherwise keeps the
        /// default Rename.
        /// </summary>
        public CreateNativeScheduleHandler.NameClash ScheduleNameClash { get; set; } = CreateNativeScheduleHandler.NameClash.Rename;
        public bool ScheduleIncludeLinks { get; set; } = false;
        // Item (material-takeoff) mode for the created schedules.
        public bool ScheduleIsMaterialTakeoff { get; set; }

        // ----- Inline Excel EXPORT.
        public bool DoExcelExport { get; set; }
        public string ExcelExportPath { get; set; }
        // Item (material-takeoff, 引残) mode for the EXCEL EXPORT stage.
        public bool ExcelExportIsMto { get; set; }
        public bool ExcelVisibleOnly { get; set; } = false;
        public bool ExcelRawNumbers { get; set; }
        public bool ExcelFromNativeSchedule { get; set; }

        // ----- Name clash handling for saves.
        public CreateNativeScheduleHandler.NameClash SaveNameClash { get; set; } = CreateNativeScheduleHandler.NameClash.Overwrite;
        // Merge every Excel export into ONE xlsx's sheets.
        public bool ExcelOneFileSheets { get; set; }

        // ----- Inline EXCEL IMPORT.
        public bool DoExcelImport { get; set; }
        public string ExcelImportPath { get; set; }
        // Item (material-takeoff, 引残) mode for the EXCEL IMPORT stage.
        public bool ExcelImportIsMto { get; set; }

        /// <summary>
        /// Validate rejects a plan for which this is false.
        /// </summary>
        public bool AnyStep => DoLoad || DoNativeSchedule || DoExcelExport || DoExcelImport;

        // Can the plan restore the view the user found before it ran?
        public bool HasRestorableWork
            => LoadSource == LoadSourceKind.Profile || LoadSource == LoadSourceKind.Schedules
               || LoadSource == LoadSourceKind.ProfileFile || DoExcelImport;

        // StepCount = stages × pass-count — a profile bundle multiplies the whole chain per profile.
        public int StepCount
        {
            get
            {
                // Counts enabled stages for a single pass; each stage contributes at most one.
                int perProfile = 0;
                if (DoLoad) perProfile++;
                if (DoNativeSchedule) perProfile++;
                if (DoExcelExport) perProfile++;
                if (DoExcelImport) perProfile++;
                // Example: Profile source with LoadProfileNames [A,B,C], DoLoad and DoExcelExport
                // both on, gives perProfile 2 and entries 3, so StepCount is 6. With one entry,
                // IsMultiProfile is false and the multiplier stays 1.
                int entries = IsMultiProfile ? EffectiveProfileEntries.Count : 1;   // Profile/ProfileFile/Schedules bundle multiplier
                return perProfile * entries;
            }
        }

        // Idempotent reset — clearing first keeps any pass-to-pass residue impossible by construction.
        public void Clear()
        {
            // Assigns new list instances instead of clearing the old ones, so lists handed out
            // earlier (for example through EffectiveProfileEntries) are left as they were.
            LoadSource = LoadSourceKind.None;
            DoExcelExport = DoExcelImport = DoNativeSchedule = ExcelExportIsMto = ExcelImportIsMto = LoadIsMto = false;
            LoadProfileName = null;
            LoadProfileNames = new List<string>();
            LoadProfileFilePath = null;
            LoadProfileFileEntry = null;
            LoadProfileFileEntries = new List<string>();
            LoadScheduleNames = new List<string>();
            LoadScheduleIsMto = false;
            PreloadAfterSave = SaveProfileAfterLoad = false;
            SaveProfileName = null;
            ScheduleJobs = new List<CreateNativeScheduleHandler.ScheduleJob>();
            ScheduleNameClash = CreateNativeScheduleHandler.NameClash.Rename;
            ScheduleIncludeLinks = ScheduleIsMaterialTakeoff = false;
            ExcelExportPath = null;
            ExcelRawNumbers = ExcelVisibleOnly = ExcelOneFileSheets = ExcelFromNativeSchedule = false;
            ExcelImportPath = null;
        }

        // ----- Serialization: human-checkable key=value manifest
        private const string kMagic = "QUANOVIO-SchedulePlus-plan v1";
        /// <summary>
        /// The separator Split uses when breaking list values apart.
        /// </summary>
        private const string kTab = "\t";

        /// <summary>
        /// Writes the magic line first and then one key=value line per field. Booleans become 1 or
        /// 0, enums become their int value, and null strings become an empty value after "=".
        /// Schedule jobs go last, each opened by a marker line.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.AppendLine(kMagic);
            // Deserialize rejects values outside the LoadSourceKind range, so only a known enum
            // value round-trips.
            sb.AppendLine("LoadSource=" + ((int)LoadSource));
            sb.AppendLine("LoadIsMto=" + (LoadIsMto ? "1" : "0"));
            sb.AppendLine("LoadProfileName=" + LoadProfileName);
            // List fields are joined into one line, so an element that holds the separator or a
            // line break would not read back as the same list.
            sb.AppendLine("LoadProfileNames=" + string.Join(FsLoaderProfileStore.kExPathTab, (LoadProfileNames ?? new List<string>()).ToArray()));
            sb.AppendLine("LoadProfileFilePath=" + LoadProfileFilePath);
            sb.AppendLine("LoadProfileFileEntry=" + LoadProfileFileEntry);
            sb.AppendLine("LoadProfileFileEntries=" + string.Join(FsLoaderProfileStore.kExPathTab, (LoadProfileFileEntries ?? new List<string>()).ToArray()));
            sb.AppendLine("LoadScheduleNames=" + string.Join(FsLoaderProfileStore.kExPathTab, (LoadScheduleNames ?? new List<string>()).ToArray()));
            sb.AppendLine("LoadScheduleIsMto=" + (LoadScheduleIsMto ? "1" : "0"));
            sb.AppendLine("SaveProfileAfterLoad=" + (SaveProfileAfterLoad ? "1" : "0"));
            sb.AppendLine("SaveProfileName=" + SaveProfileName);
            sb.AppendLine("PreloadAfterSave=" + (PreloadAfterSave ? "1" : "0"));
            // -- native schedule jobs
            sb.AppendLine("DoNativeSchedule=" + (DoNativeSchedule ? "1" : "0"));
            sb.AppendLine("ScheduleNameClash=" + ((int)ScheduleNameClash));
            sb.AppendLine("ScheduleIncludeLinks=" + (ScheduleIncludeLinks ? "1" : "0"));
            sb.AppendLine("ScheduleIsMaterialTakeoff=" + (ScheduleIsMaterialTakeoff ? "1" : "0"));
            // -- Excel export
            sb.AppendLine("DoExcelExport=" + (DoExcelExport ? "1" : "0"));
            sb.AppendLine("ExcelExportIsMto=" + (ExcelExportIsMto ? "1" : "0"));
            sb.AppendLine("ExcelExportPath=" + ExcelExportPath);
            sb.AppendLine("ExcelVisibleOnly=" + (ExcelVisibleOnly ? "1" : "0"));
            sb.AppendLine("ExcelRawNumbers=" + (ExcelRawNumbers ? "1" : "0"));
            sb.AppendLine("ExcelFromNativeSchedule=" + (ExcelFromNativeSchedule ? "1" : "0"));
            // -- clash points
            sb.AppendLine("SaveNameClash=" + ((int)SaveNameClash));
            sb.AppendLine("ExcelOneFileSheets=" + (ExcelOneFileSheets ? "1" : "0"));
            // -- inline Excel IMPORT
            sb.AppendLine("DoExcelImport=" + (DoExcelImport ? "1" : "0"));
            sb.AppendLine("ExcelImportIsMto=" + (ExcelImportIsMto ? "1" : "0"));
            sb.AppendLine("ExcelImportPath=" + ExcelImportPath);
            // -- one record per created schedule
            foreach (var job in ScheduleJobs ?? new List<CreateNativeScheduleHandler.ScheduleJob>())
            {
                if (job == null) continue;
                // Deserialize starts a new job at each marker, and the SCH/ lines that follow fill
                // that job until the next marker.
                sb.AppendLine("SCH/Job");   // marker line opens a new record
                sb.AppendLine("SCH/Name=" + job.Name);
                sb.AppendLine("SCH/PerCategory=" + (job.PerCategory ? "1" : "0"));
                sb.AppendLine("SCH/Cat=" + string.Join(FsLoaderProfileStore.kExPathTab, (job.CategoryNames ?? new List<string>()).ToArray()));
                sb.AppendLine("SCH/Fld=" + string.Join(FsLoaderProfileStore.kExPathTab, (job.FieldNames ?? new List<string>()).ToArray()));
            }
            // AppendLine ends every line, including the last, with Environment.NewLine.
            return sb.ToString();
        }

        /// <summary>
        /// Never throws on odd input: unknown keys, lines without "=", and out-of-range numbers are
        /// skipped. When a key repeats, the last occurrence wins, except for the SCH/ keys, which
        /// apply to the current job.
        /// </summary>
        public static ReservationPlan Deserialize(string text)
        {
            var p = new ReservationPlan();
            // Null, empty or whitespace-only text gives a default plan: LoadSource None and no
            // stages.
            if (string.IsNullOrWhiteSpace(text)) return p;
            CreateNativeScheduleHandler.ScheduleJob curJob = null;   // marker lines fill a NEW job:
            // Line endings are normalized through the FsLoaderProfileStore constants before the
            // split on '\n'.
            foreach (var line in text.Replace(FsLoaderProfileStore.kExPathCr, FsLoaderProfileStore.kExPathLf).Split('\n'))
            {
                // TrimEnd also strips trailing spaces or tabs from the value, so a value that ends
                // in whitespace does not read back unchanged.
                var l = line.TrimEnd();
                // The magic line is skipped when present but is not required; a text without it is
                // still parsed.
                if (l.Length == 0 || l == kMagic) continue;
                // Each marker adds a new job to the list at once, so a marker with no SCH/ lines
                // after it still produces an empty job.
                if (l == "SCH/Job") { curJob = new CreateNativeScheduleHandler.ScheduleJob(); p.ScheduleJobs.Add(curJob); continue; }
                // Splitting at the first "=" lets values themselves contain "=", such as paths.
                int eq = l.IndexOf('=');
                if (eq < 0) continue;
                // Keys are matched case-sensitively and without trimming, so a line like
                // "LoadSource = 2" is ignored.
                string k = l.Substring(0, eq), v = l.Substring(eq + 1);
                switch (k)
                {
                    case "LoadSource":
                        int src;
                        // Example: "LoadSource=5" or "LoadSource=x" leaves the source at its
                        // current value, None by default.
                        if (int.TryParse(v, out src) && src >= 0 && src <= (int)LoadSourceKind.ProfileFile)
                            p.LoadSource = (LoadSourceKind)src;
                        break;
                    // Applies only when no source has been set by an earlier line; a LoadSource
                    // line appearing later still replaces it.
                    case "LoadReady":
                        if (v == "1" && p.LoadSource == LoadSourceKind.None) p.LoadSource = LoadSourceKind.Screen;
                        break;

                    case "LoadIsMto": p.LoadIsMto = (v == "1"); break;
                    // An empty value is stored as null, so later IsNullOrEmpty checks treat it as
                    // unset.
                    case "LoadProfileName": p.LoadProfileName = v.Length == 0 ? null : v; break;
                    // List values go through Split, which drops empty parts; an empty value gives
                    // an empty list.
                    case "LoadProfileNames": p.LoadProfileNames = Split(v); break;
                    case "LoadProfileFilePath": p.LoadProfileFilePath = v.Length == 0 ? null : v; break;
                    case "LoadProfileFileEntry": p.LoadProfileFileEntry = v.Length == 0 ? null : v; break;
                    case "LoadProfileFileEntries": p.LoadProfileFileEntries = Split(v); break;
                    case "LoadScheduleNames": p.LoadScheduleNames = Split(v); break;
                    case "LoadScheduleIsMto": p.LoadScheduleIsMto = (v == "1"); break;
                    case "SaveProfileAfterLoad": p.SaveProfileAfterLoad = (v == "1"); break;
                    case "SaveProfileName": p.SaveProfileName = v.Length == 0 ? null : v; break;
                    case "PreloadAfterSave": p.PreloadAfterSave = (v == "1"); break;
                    case "DoNativeSchedule": p.DoNativeSchedule = (v == "1"); break;
                    case "ScheduleNameClash":
                        // Out-of-range or non-numeric values keep the default Rename.
                        int nc; if (int.TryParse(v, out nc) && nc >= 0 && nc <= 2) p.ScheduleNameClash = (CreateNativeScheduleHandler.NameClash)nc; break;
                    case "ScheduleIncludeLinks": p.ScheduleIncludeLinks = (v == "1"); break;
                    case "ScheduleIsMaterialTakeoff": p.ScheduleIsMaterialTakeoff = (v == "1"); break;

                    case "DoExcelExport": p.DoExcelExport = (v == "1"); break;
                    case "ExcelExportIsMto": p.ExcelExportIsMto = (v == "1"); break;
                    case "ExcelExportPath": p.ExcelExportPath = v.Length == 0 ? null : v; break;
                    case "ExcelVisibleOnly": p.ExcelVisibleOnly = (v == "1"); break;
                    case "ExcelRawNumbers": p.ExcelRawNumbers = (v == "1"); break;
                    case "ExcelFromNativeSchedule": p.ExcelFromNativeSchedule = (v == "1"); break;
                    case "SaveNameClash":
                        int sn; if (int.TryParse(v, out sn) && sn >= 0 && sn <= 2) p.SaveNameClash = (CreateNativeScheduleHandler.NameClash)sn; break;
                    case "ExcelOneFileSheets": p.ExcelOneFileSheets = (v == "1"); break;
                    case "DoExcelImport": p.DoExcelImport = (v == "1"); break;
                    case "ExcelImportIsMto": p.ExcelImportIsMto = (v == "1"); break;
                    case "ExcelImportPath": p.ExcelImportPath = v.Length == 0 ? null : v; break;
                    // SCH/ lines that appear before any SCH/Job marker have no job to fill and are
                    // dropped.
                    case "SCH/Name": if (curJob != null) curJob.Name = v; break;
                    case "SCH/PerCategory": if (curJob != null) curJob.PerCategory = (v == "1"); break;
                    case "SCH/Cat": if (curJob != null) curJob.CategoryNames = Split(v); break;
                    case "SCH/Fld": if (curJob != null) curJob.FieldNames = Split(v); break;
                }
            }
            // After parsing, the source is normalized. Screen is upgraded to Schedules when
            // schedule names were read, otherwise to Profile when a single profile name was read.
            bool hasNamedSchedules = p.LoadScheduleNames != null && p.LoadScheduleNames.Count > 0;
            if (p.LoadSource == LoadSourceKind.Screen)
                p.LoadSource = hasNamedSchedules ? LoadSourceKind.Schedules
                             : (!string.IsNullOrEmpty(p.LoadProfileName) ? LoadSourceKind.Profile : LoadSourceKind.Screen);
            // Clears fields that belong to other sources so that a stale value cannot leak into
            // this run. The LoadProfileNames and LoadProfileFileEntries lists are not cleared
            // here.
            if (p.LoadSource != LoadSourceKind.Schedules) { p.LoadScheduleNames = new List<string>(); p.LoadScheduleIsMto = false; }
            if (p.LoadSource != LoadSourceKind.Profile) p.LoadProfileName = null;
            if (p.LoadSource != LoadSourceKind.ProfileFile) { p.LoadProfileFilePath = null; p.LoadProfileFileEntry = null; }
            // A source whose required input is missing falls back to None, which turns DoLoad off
            // rather than leaving a load that would fail.
            if (p.LoadSource == LoadSourceKind.Schedules && p.LoadScheduleNames.Count == 0) p.LoadSource = LoadSourceKind.None;
            // A Profile source is kept when either the single LoadProfileName or the LoadProfileNames
            // list is filled.
            if (p.LoadSource == LoadSourceKind.Profile && string.IsNullOrEmpty(p.LoadProfileName)
                && (p.LoadProfileNames == null || p.LoadProfileNames.Count == 0)) p.LoadSource = LoadSourceKind.None;
            // The file is checked on disk at read time, so a manifest whose profile file has since
            // moved loads with no load stage.
            if (p.LoadSource == LoadSourceKind.ProfileFile && (string.IsNullOrEmpty(p.LoadProfileFilePath) || !File.Exists(p.LoadProfileFilePath))) p.LoadSource = LoadSourceKind.None;
            // A native schedule stage with no jobs to create is switched off.
            if (p.ScheduleJobs.Count == 0) p.DoNativeSchedule = false;
            // A schedule-bundle load chain never runs the native schedule stage.
            if (p.LoadSource == LoadSourceKind.Schedules) p.DoNativeSchedule = false;
            // Export and import stages need a path; a missing one switches the stage off instead
            // of keeping it for Validate to report.
            if (string.IsNullOrEmpty(p.ExcelExportPath)) p.DoExcelExport = false;
            if (string.IsNullOrEmpty(p.ExcelImportPath)) p.DoExcelImport = false;
            return p;
        }

        /// <summary>
        /// Example: "a\t\tb\t" gives [a, b], because empty parts are skipped. A null or empty
        /// string gives an empty list, never null.
        /// </summary>
        private static List<string> Split(string s)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(s)) return list;
            // StringSplitOptions.None keeps the empty parts, which the filter below then drops one
            // by one.
            foreach (var part in s.Split(new[] { kTab }, StringSplitOptions.None))
                if (!string.IsNullOrEmpty(part)) list.Add(part);
            return list;
        }

        // Cheap readiness check; returns null when the plan is ready, otherwise the reason.
        public string Validate()
        {
            // Checks run in a fixed order and the first failure is returned, so a plan with
            // several problems shows one at a time. Every message comes from Lang.T with the two
            // literals given.
            if (!AnyStep) return QUANOVIO.Shared.Lang.T("Nothing chained — check at least one stage in the MENU.", "\u306a\u306b\u3082\u9023\u9396\u3057\u3066\u3044\u307e\u305b\u3093\u2014\u30e1\u30cb\u30e5\u30fc\u3067\u6bb5\u968e\u3092 1 \u3064\u4ee5\u4e0a\u30c1\u30a7\u30c3\u30af");
            // For a Profile source either the single LoadProfileName or the LoadProfileNames list must be filled.
            if (LoadSource == LoadSourceKind.Profile && string.IsNullOrWhiteSpace(LoadProfileName)
                && (LoadProfileNames == null || LoadProfileNames.Count == 0))
                return QUANOVIO.Shared.Lang.T("Load profile is missing — choose a saved profile/system standard.", "\u30ed\u30fc\u30c9user_profile_\u3001system_standard_\u304c\u3042\u308a\u307e\u305b\u3093\u2014\u4fdd\u5b58\u6e08\u307f profile/\u30b7\u30b9\u30c6\u30e0\u6a19\u6e96 \u3092\u9078\u3093\u3067\u304f\u3060\u3055\u3044");
            if (LoadSource == LoadSourceKind.Schedules
                && (LoadScheduleNames == null || LoadScheduleNames.Count == 0))
                return QUANOVIO.Shared.Lang.T("Load schedules is missing — pick at least one BS* schedule.", "\u30ed\u30fc\u30c9\u5bfe\u8c61\u306e\u30b9\u30b1\u30b8\u30e5\u30fc\u30eb\u304c\u3042\u308a\u307e\u305b\u3093\u2014BS*\u306e\u30b9\u30b1\u30b8\u30e5\u30fc\u30eb\u3092\u6700\u4f4e1\u3064\u9078\u3093\u3067\u304f\u3060\u3055\u3044");
            // Unlike Deserialize, this path does not change the plan; it only reports that the
            // file is absent or missing on disk.
            if (LoadSource == LoadSourceKind.ProfileFile)
            {
                if (string.IsNullOrWhiteSpace(LoadProfileFilePath)) return QUANOVIO.Shared.Lang.T("Saved profile file is missing — choose a saved profile .xml.", "\u30ed\u30fc\u30c9user_profile_\u3001system_standard_\u304c\u3042\u308a\u307e\u305b\u3093\u2014\u4fdd\u5b58\u6e08\u307fprofile.xml \u3092\u9078\u3093\u3067\u304f\u3060\u3055\u3044");
                if (!File.Exists(LoadProfileFilePath)) return QUANOVIO.Shared.Lang.T("Saved profile file not found: " + LoadProfileFilePath, "\u4fdd\u5b58\u6e08\u307fprofile.xml \u304c\u898b\u3064\u304b\u308a\u307e\u305b\u3093: " + LoadProfileFilePath);
            }
            if (DoNativeSchedule)
            {
                if (ScheduleJobs == null || ScheduleJobs.Count == 0)
                    return QUANOVIO.Shared.Lang.T("Native schedule is missing — at least one type selected.", "\u30b9\u30b1\u30b8\u30e5\u30fc\u30eb\u304c\u3042\u308a\u307e\u305b\u3093\u2014\u7a2e\u5225\u3092 1 \u3064\u4ee5\u4e0a\u9078\u629e");
            }
            if (DoExcelExport && string.IsNullOrWhiteSpace(ExcelExportPath))
                return QUANOVIO.Shared.Lang.T("Excel export is missing — choose an .xlsx path.", "Excel\u66f8\u304d\u51fa\u3057\u306e .xlsx \u306f\u3042\u308a\u307e\u305b\u3093\u2014.xlsx \u30d1\u30b9\u3092\u9078\u3093\u3067\u304f\u3060\u3055\u3044");
            if (DoExcelImport && string.IsNullOrWhiteSpace(ExcelImportPath))
                return QUANOVIO.Shared.Lang.T("Excel import is missing — choose a BSF/RST/EXE .xlsx build.", "Excel\u53d6\u8fbc\u306b .xlsx \u3042\u308a\u307e\u305b\u3093—BSF/RST/EXE build.xlsx \u3092\u9078\u3093\u3067\u304f\u3060\u3055\u3044");
            if (DoExcelImport && !File.Exists(ExcelImportPath))
                return QUANOVIO.Shared.Lang.T("Excel import not found: " + ExcelImportPath, "Excel\u53d6\u8fbc\u304c\u898b\u3064\u304b\u308a\u307e\u305b\u3093: " + ExcelImportPath);
            // Checks only that the target folder exists; the file itself may be absent because
            // export creates it.
            if (DoExcelExport)
            {
                try
                {
                    // A bare file name gives an empty directory, so the existence check is
                    // skipped. A path that Path.GetDirectoryName cannot handle throws and is
                    // reported by the catch below.
                    string dir = Path.GetDirectoryName(ExcelExportPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        return QUANOVIO.Shared.Lang.T("Excel export directory does not exist: " + dir, "Excel\u66f8\u304d\u51fa\u3057\u5148\u306e\u30d5\u30a9\u30eb\u30c0\u304c\u3042\u308a\u307e\u305b\u3093: " + dir);
                }
                catch { return QUANOVIO.Shared.Lang.T("Excel export path is not a valid path.", "Excel\u66f8\u304d\u51fa\u3057\u30d1\u30b9\u304c\u6b63\u3057\u304f\u3042\u308a\u307e\u305b\u3093"); }
            }
            return null;
        }
    }
}
