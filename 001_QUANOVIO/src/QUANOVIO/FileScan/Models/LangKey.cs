// Stands in for the hidden text keys of the scan list, which the first commit does not hold.
// Nothing is decoded here: each constant is its own key.
namespace QUANOVIO.FileScan.Models;

internal static class LangKey
{
    public const string F_KindCentral = "F_KindCentral";
    public const string F_KindCentral_EN = "F_KindCentral_EN";
    public const string F_KindLocal = "F_KindLocal";
    public const string F_KindLocal_EN = "F_KindLocal_EN";
    public const string F_KindStandalone = "F_KindStandalone";
    public const string F_KindStandalone_EN = "F_KindStandalone_EN";
    public const string F_StDone = "F_StDone";
    public const string F_StDone_EN = "F_StDone_EN";
    public const string F_StErr = "F_StErr";
    public const string F_StErr_EN = "F_StErr_EN";
    public const string F_StRun = "F_StRun";
    public const string F_StRun_EN = "F_StRun_EN";
    public const string F_StSkip = "F_StSkip";
    public const string F_StSkip_EN = "F_StSkip_EN";
    public const string F_StWait = "F_StWait";
    public const string F_StWait_EN = "F_StWait_EN";
}
