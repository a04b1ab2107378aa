// Stands in for the hidden string table of the Issue Record handlers, which the first commit does not hold.
// Nothing is decoded here: every member returns its own key.
namespace QUANOVIO.IssueRecord.Services.Handlers
{
    public static class HandlerStrings
    {
        public static string Analysis_Name => "Analysis_Name";
        public static string OverrideApply => "OverrideApply";
        public static string OverrideClear => "OverrideClear";
        public static string OverrideError => "OverrideError";
        public static string OverrideErrorEn => "OverrideErrorEn";
        public static string OverrideName => "OverrideName";
        public static string Ov_DocMismatch => "Ov_DocMismatch";
        public static string Ov_DocMismatch2 => "Ov_DocMismatch2";
        public static string Ov_DocMismatch3 => "Ov_DocMismatch3";
        public static string Ov_DocMismatch4 => "Ov_DocMismatch4";
        public static string Ov_DocMismatch5 => "Ov_DocMismatch5";
        public static string Ov_DocMismatchEn => "Ov_DocMismatchEn";
        public static string Ov_DocMismatchEn2 => "Ov_DocMismatchEn2";
        public static string Ov_DocMismatchEn3 => "Ov_DocMismatchEn3";
        public static string Ov_DocMismatchEn4 => "Ov_DocMismatchEn4";
        public static string Ov_NotInLoadedDoc => "Ov_NotInLoadedDoc";
        public static string Ov_NotInLoadedDocEn => "Ov_NotInLoadedDocEn";
        public static string Ov_TypeMismatch => "Ov_TypeMismatch";
        public static string Ov_TypeMismatchEn => "Ov_TypeMismatchEn";
        public static string Save_DefaultNameFmt => "Save_DefaultNameFmt";
        public static string Save_ErrorFmt => "Save_ErrorFmt";
        public static string Save_ErrorFmtEn => "Save_ErrorFmtEn";
        public static string Save_Name => "Save_Name";
        public static string Save_PickLinkedPrompt => "Save_PickLinkedPrompt";
        public static string Save_PickLinkedPromptEn => "Save_PickLinkedPromptEn";
        public static string Save_PickPrompt => "Save_PickPrompt";
        public static string Save_PickPromptEn => "Save_PickPromptEn";
        public static string Save_PickPromptLinks => "Save_PickPromptLinks";
        public static string Save_PickPromptLinksEn => "Save_PickPromptLinksEn";
        public static string Save_UncategorizedCat => "Save_UncategorizedCat";
        public static string Save_UnexpectedFmt => "Save_UnexpectedFmt";
        public static string Save_UnexpectedFmtEn => "Save_UnexpectedFmtEn";
        public static string SelectError => "SelectError";
        public static string SelectErrorEn => "SelectErrorEn";
        public static string SelectName => "SelectName";
        public static string Sel_NotInSource => "Sel_NotInSource";
    }
}
