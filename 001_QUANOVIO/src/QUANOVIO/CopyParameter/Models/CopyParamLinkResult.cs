/*
 * Holds the result of a copy run: the target files, the parameter plans and the conflict mode in
 * force. IsTarget reports whether a path names one of those targets.
 */
using QUANOVIO.CopyParameter.Services;
using System.Collections.Generic;
namespace QUANOVIO.CopyParameter.Models
{
    public class CopyParamLinkResult
    {
        public bool IsTarget(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Paths are normalized with GetFullPath so different spellings of one file compare
            // equal, ignoring case. If normalizing throws, the raw string is compared instead.
            string p; try { p = System.IO.Path.GetFullPath(path); } catch { p = path; }
            foreach (var f in Targets)
            {
                // A target with a null FullPath becomes an empty string, so it never matches,
                // because blank paths were rejected above.
                string q; try { q = System.IO.Path.GetFullPath(f.FullPath ?? ""); } catch { q = f.FullPath ?? ""; }
                if (string.Equals(p, q, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        public List<TargetFileItem> Targets = new List<TargetFileItem>();
        public List<ParamPlan> Plans = new List<ParamPlan>();
        public ExistingParamMode Mode;    // 당시 채택된 충돌 모드
    }
}
