/*
 * Keeps the add-in's language choice in a static property and persists it as a per-user registry
 * value. When nothing valid is stored, it falls back to a default taken from the host's language.
 * Initialize should run first: it fixes the fallback in defaults and sets Current, which Save,
 * ResetSaved and the two-argument T then read or overwrite. Saved reads the registry again without
 * touching Current, so a caller can compare the stored choice with what the process is using. The
 * nested classes and constants are text keys, and the one-argument T, C and L return whatever key
 * they are given unchanged.
 */
using Microsoft.Win32;

namespace QUANOVIO.Shared
{
    /// <summary>Per-user add-in language preference. Read with Lang.Current.</summary>
    public static class Lang
    {
        /// <summary>
        /// Every check in this class is "English or not". A third member would therefore be picked
        /// as Korean text by T, reported false by En and written with the Korean marker by Save.
        /// </summary>
        public enum Language { Korean, English }

        /// <summary>
        /// Until Initialize or Save assigns it, this holds Korean, the enum's zero value, because a
        /// static auto-property starts at its type's default.
        /// </summary>
        public static Language Current { get; private set; }

        /// <summary>
        /// Fallback chosen by Initialize from the host language and restored by ResetSaved; like
        /// Current, it is Korean before Initialize runs.
        /// </summary>
        static Language defaults;

        /// <summary>
        /// The HKCU subkey path and value name are shared by Initialize, Save, Saved and
        /// ResetSaved, so a change to either stops all four from seeing values written under the
        /// old names.
        /// </summary>
        const string Reg = "Software\\QUANOVIO";
        const string Key = "Lang";

        /// <summary>
        /// Only an exact match of the stored text against Fx.S1 or Fx.S2 selects a language. A
        /// missing subkey, a missing value, a non-string value or any other text falls through to
        /// defaults, and so does any exception raised while reading.
        /// </summary>
        public static void Initialize(bool revitIsKorean)
        {
            // Assigned before the registry read, so defaults is set even when the read throws and
            // ResetSaved always has the host-based fallback afterwards.
            defaults = revitIsKorean ? Language.Korean : Language.English;
            try
            {
                var k = Registry.CurrentUser.OpenSubKey(Reg);
                // GetValue returns an object, and the as-cast turns a DWORD or any other
                // non-string value into null, which matches neither marker and so ends in the
                // default.
                string s = k != null ? k.GetValue(Key) as string : null;
                if (k != null) k.Close();
                if (s == Fx.S1) { Current = Language.English; return; }
                if (s == Fx.S2) { Current = Language.Korean; return; }
            }
            catch { }
            // Reached on no match or after a swallowed exception. For example, with no subkey and
            // revitIsKorean false, Current becomes English.
            Current = defaults;
        }

        /// <summary>Store the choice in HKCU for every assembly, then make it
        /// the current one for this process.</summary>
        public static void Save(Language lang)
        {
            // Current changes before the write is tried, so the process switches language even
            // when the registry write fails. That failure is swallowed, and the next process would
            // still start from the old stored value.
            Current = lang;
            try
            {
                // CreateSubKey opens the subkey when it exists and creates it otherwise, so the
                // first Save works with no earlier setup.
                var k = Registry.CurrentUser.CreateSubKey(Reg);
                if (k != null)
                {
                    // Stored as a string value, which is the only kind the as string reads in
                    // Initialize and Saved will accept.
                    k.SetValue(Key, lang == Language.English ? Fx.S1 : Fx.S2);
                    k.Close();
                }
            }
            catch { }
        }

        // The language in the registry, NOT the one cached this session.
        // A command populates its strings when it RUNS, which is after every
        // button is already BUILT - so changing the setting and re-initialising
        // leaves the buttons on the old language until a restart. Comparing the
        // saved value with the ribbon tells when a rebuild is due.
        public static Language Saved()
        {
            // Uses the same parsing as Initialize but returns the result and leaves Current alone.
            // With no valid stored value it returns Current, so an unset preference always
            // compares equal to the session's language.
            try
            {
                var k = Registry.CurrentUser.OpenSubKey(Reg);
                string s = k != null ? k.GetValue(Key) as string : null;
                if (k != null) k.Close();
                if (s == Fx.S1) return Language.English;
                if (s == Fx.S2) return Language.Korean;
            }
            catch { }
            return Current;
        }

        /// <summary>No saved preference - follow Revit again.</summary>
        public static void ResetSaved()
        {
            try
            {
                // Opened writable through the second argument. DeleteValue with false does not
                // throw when the value is already gone, and only the value is removed while the
                // subkey stays.
                var k = Registry.CurrentUser.OpenSubKey(Reg, true);
                if (k != null) { k.DeleteValue(Key, false); k.Close(); }
            }
            catch { }
            // Runs whether or not the deletion succeeded, so the process follows the host default
            // again even if the stored value survives.
            Current = defaults;
        }

        /// <summary>Returns the English string when the current language is
        /// English, otherwise Korean.</summary>
        public static string T(string ko, string en)
        {
            // Any Current other than English yields ko. For example, in a Korean session T(ko, en)
            // returns ko, and after Save(Language.English) the same call returns en.
            return Current == Language.English ? en : ko;
        }

        // The named texts below stand in for the program's hidden string table, which the first
        // commit does not hold: nothing is decoded, and each text is its own key.

        /// <summary>True while the add-in runs in English.</summary>
        public static bool En => Current == Language.English;

        /// <summary>A text looked up by its key.</summary>
        public static string T(string key) => key;
        /// <summary>
        /// Like the one-argument T, C returns its key unchanged. L also ignores fallback, so a
        /// fallback passed to it never reaches the caller.
        /// </summary>
        public static string C(string key) => key;
        public static string L(string key, string fallback = null) => key;

        /// <summary>
        /// Each key is "Button." plus the constant's own name. Because the lookups return the key
        /// itself, that text is exactly what a caller gets back.
        /// </summary>
        public static class Button
        {
            public const string SunMoon = "Button.SunMoon";
            public const string Moon = "Button.Moon";
            public const string Wall = "Button.Wall";
            public const string Floor = "Button.Floor";
            public const string Foundation = "Button.Foundation";
            public const string Ceiling = "Button.Ceiling";
        }

        /// <summary>
        /// Same pattern as Button: the key is the class name, a dot and the member name, and a
        /// lookup returns it unchanged.
        /// </summary>
        public static class UiFont
        {
            public const string Primary = "UiFont.Primary";
        }

        /// <summary>
        /// These keys each equal their own identifier, so passing one to T(key), C or L yields that
        /// identifier as text.
        /// </summary>
        public const string AllTypeParameters = "AllTypeParameters";
        public const string AllViewTypes = "AllViewTypes";
        public const string CarriageReturn = "CarriageReturn";
        public const string D36Format = "D36Format";
        public const string DisplayMemberKorean = "DisplayMemberKorean";
        public const string EditParameter = "EditParameter";
        public const string Ellipsis = "Ellipsis";
        public const string EmptyString = "EmptyString";
        public const string GroupingValue = "GroupingValue";
        public const string GroupingValue2 = "GroupingValue2";
        public const string JP = "JP";
        public const string Job = "Job";
        public const string LT = "LT";
        public const string LineFeed = "LineFeed";
        public const string NA = "NA";
        public const string NoEffectiveCadName = "NoEffectiveCadName";
        public const string NoValue = "NoValue";
        public const string None = "None";
        public const string Notice = "Notice";
        public const string ParameterTitle = "ParameterTitle";
        public const string SPColumnLineDescPrefix = "SPColumnLineDescPrefix";
        public const string SPCountCsvKey = "SPCountCsvKey";
        public const string SPCreateAllFailed = "SPCreateAllFailed";
        public const string SPCreateClosedOpenViewsFmt = "SPCreateClosedOpenViewsFmt";
        public const string SPCreateCreateFailedFmt = "SPCreateCreateFailedFmt";
        public const string SPCreateDiffHeader = "SPCreateDiffHeader";
        public const string SPCreateEmpty = "SPCreateEmpty";
        public const string SPCreateFilterFieldMissingSuffix = "SPCreateFilterFieldMissingSuffix";
        public const string SPCreateFilterOpUnknownSuffix = "SPCreateFilterOpUnknownSuffix";
        public const string SPCreateFilterSetSuffix = "SPCreateFilterSetSuffix";
        public const string SPCreateFiltersAppliedFmt = "SPCreateFiltersAppliedFmt";
        public const string SPCreateFiltersFailedFmt = "SPCreateFiltersFailedFmt";
        public const string SPCreateFiltersSkippedLinkedFmt = "SPCreateFiltersSkippedLinkedFmt";
        public const string SPCreateFiltersUnsupported = "SPCreateFiltersUnsupported";
        public const string SPCreateGroupedNote = "SPCreateGroupedNote";
        public const string SPCreateHandler = "SPCreateHandler";
        public const string SPCreateLinkedNote = "SPCreateLinkedNote";
        public const string SPCreateLinkedViaField = "SPCreateLinkedViaField";
        public const string SPCreateLinkedViaRule = "SPCreateLinkedViaRule";
        public const string SPCreateMaterialFieldsNote = "SPCreateMaterialFieldsNote";
        public const string SPCreateMaterialSkipFmt = "SPCreateMaterialSkipFmt";
        public const string SPCreateNameSuffix = "SPCreateNameSuffix";
        public const string SPCreateNewSchedule = "SPCreateNewSchedule";
        public const string SPCreateNoFields = "SPCreateNoFields";
        public const string SPCreateNoFieldsMatchFmt = "SPCreateNoFieldsMatchFmt";
        public const string SPCreateNoNonClashFallback = "SPCreateNoNonClashFallback";
        public const string SPCreateNotOnCategoryNoteFmt = "SPCreateNotOnCategoryNoteFmt";
        public const string SPCreateOldDeleteEmpty = "SPCreateOldDeleteEmpty";
        public const string SPCreateOverwriteDeletedFmt = "SPCreateOverwriteDeletedFmt";
        public const string SPCreateOverwriteFailedFmt = "SPCreateOverwriteFailedFmt";
        public const string SPCreateOverwriteLeftoverFmt = "SPCreateOverwriteLeftoverFmt";
        public const string SPCreateOverwriteNonScheduleFmt = "SPCreateOverwriteNonScheduleFmt";
        public const string SPCreateOverwriteTempSuffix = "SPCreateOverwriteTempSuffix";
        public const string SPCreatePhaseOkMsg = "SPCreatePhaseOkMsg";
        public const string SPCreatePhaseReadOnlyNote = "SPCreatePhaseReadOnlyNote";
        public const string SPCreatePhaseSetFailedFmt = "SPCreatePhaseSetFailedFmt";
        public const string SPCreateScheduleCreatedFmt = "SPCreateScheduleCreatedFmt";
        public const string SPCreateSkippedNameClashFmt = "SPCreateSkippedNameClashFmt";
        public const string SPCreateSkippedParamsFmt = "SPCreateSkippedParamsFmt";
        public const string SPCreateSortFailedFmt = "SPCreateSortFailedFmt";
        public const string SPCreateSortedFmt = "SPCreateSortedFmt";
        public const string SPCreateUnitGapsFmt = "SPCreateUnitGapsFmt";
        public const string SPCreateUnitsAppliedFmt = "SPCreateUnitsAppliedFmt";
        public const string SPFieldBySubstringPrefix = "SPFieldBySubstringPrefix";
        public const string SPFieldByValuePrefix = "SPFieldByValuePrefix";
        public const string SPFieldCalculatedTag = "SPFieldCalculatedTag";
        public const string SPFieldCategory = "SPFieldCategory";
        public const string SPFieldFamilyAndType = "SPFieldFamilyAndType";
        public const string SPFieldFamilyAndTypeUsThenTypeName = "SPFieldFamilyAndTypeUsThenTypeName";
        public const string SPFieldHiddenTag = "SPFieldHiddenTag";
        public const string SPFieldLevel = "SPFieldLevel";
        public const string SPFieldLevelName = "SPFieldLevelName";
        public const string SPFieldMark = "SPFieldMark";
        public const string SPFieldMarkHost = "SPFieldMarkHost";
        public const string SPFieldMarkParameterMark = "SPFieldMarkParameterMark";
        public const string SPFieldMarkReferenceLine = "SPFieldMarkReferenceLine";
        public const string SPFieldMarkUsItem = "SPFieldMarkUsItem";
        public const string SPFieldProperTypeName = "SPFieldProperTypeName";
        public const string SPFilterDetailOpen = "SPFilterDetailOpen";
        public const string SPFilterDetailSeparator = "SPFilterDetailSeparator";
        public const string SPFilterOpContains = "SPFilterOpContains";
        public const string SPFilterOpEndsWith = "SPFilterOpEndsWith";
        public const string SPFilterOpEquals = "SPFilterOpEquals";
        public const string SPFilterOpGreaterOrEqual = "SPFilterOpGreaterOrEqual";
        public const string SPFilterOpGreaterThan = "SPFilterOpGreaterThan";
        public const string SPFilterOpIsEmpty = "SPFilterOpIsEmpty";
        public const string SPFilterOpIsNotEmpty = "SPFilterOpIsNotEmpty";
        public const string SPFilterOpLessOrEqual = "SPFilterOpLessOrEqual";
        public const string SPFilterOpLessThan = "SPFilterOpLessThan";
        public const string SPFilterOpNotContains = "SPFilterOpNotContains";
        public const string SPFilterOpNotEquals = "SPFilterOpNotEquals";
        public const string SPFilterOpStartsWith = "SPFilterOpStartsWith";
        public const string SPFilterReasonSeparator = "SPFilterReasonSeparator";
        public const string SPListEntryPrefix = "SPListEntryPrefix";
        public const string SPListSeparator = "SPListSeparator";
        public const string SPMaterialCategoryCsvKey = "SPMaterialCategoryCsvKey";
        public const string SPNo = "SPNo";
        public const string SPNoActiveProject = "SPNoActiveProject";
        public const string SPRowFilterNoParameterCheck = "SPRowFilterNoParameterCheck";
        public const string SPRowFilterNotFilterable = "SPRowFilterNotFilterable";
        public const string SPRowFilterRevitRejected = "SPRowFilterRevitRejected";
        public const string SPRowFilterRevitRejectedInternal = "SPRowFilterRevitRejectedInternal";
        public const string SPRowFilterValueNotFound = "SPRowFilterValueNotFound";
        public const string SPSpace = "SPSpace";
        public const string SPUniqueNameSuffixClose = "SPUniqueNameSuffixClose";
        public const string SPUniqueNameSuffixOpen = "SPUniqueNameSuffixOpen";
        public const string SPYes = "SPYes";
    }
}
