// Stands in for the hidden string table shared by the Issue Record handlers, which the first commit does not hold.
// Nothing is decoded here: every member returns its own key.
namespace QUANOVIO.IssueRecord.Services.Handlers
{
    public static class HandlerCommon
    {
        public static string T_ClassName => "T_ClassName";
        public static string T_Error => "T_Error";
        public static string T_ErrorEn => "T_ErrorEn";
    }
}
