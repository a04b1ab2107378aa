/*
 * Resolves blocking failures whose definition is listed in Revit's JoinElementsFailures by
 * choosing the DetachElements resolution. JoinGuids builds the set of those failure GUIDs by
 * reflection on the first call and caches it in Ids. TryUnjoin checks severity, GUID membership
 * and whether a detach resolution exists before it resolves a message. Attach installs a private
 * preprocessor on a transaction, and that preprocessor runs TryUnjoin over every failure message.
 * Exceptions on any of these paths are swallowed and count as "not handled".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace QUANOVIO.Shared
{
    /// <summary>把「不能相連」類的失敗以 DetachElements 解掉。只認
    /// JoinElementsFailures 裡定義的 GUID。</summary>
    public static class JoinFailures
    {
        /// <summary>
        /// Null until the first JoinGuids call, then returned as is on every later call, even if
        /// empty.
        /// </summary>
        private static HashSet<Guid> Ids;

        private static HashSet<Guid> JoinGuids()
        {
            if (Ids != null) return Ids;
            var s = new HashSet<Guid>();
            try
            {
                // Each public static property whose value is a FailureDefinitionId adds its Guid;
                // properties that throw or hold another type are skipped.
                foreach (var p in typeof(BuiltInFailures.JoinElementsFailures)
                        .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                {
                    try
                    {
                        object v = p.GetValue(null, null);
                        if (v is FailureDefinitionId id)
                            s.Add(id.Guid);
                    }
                    catch { }
                }
            }
            catch { }
            // If reflection fails outright, an empty set is cached, and TryUnjoin then returns
            // false for every message.
            return Ids = s;
        }

        /// <summary>警告級或沒有 DetachElements 解法時不處理, 回 false。</summary>
        public static bool TryUnjoin(FailuresAccessor accessor, FailureMessageAccessor msg)
        {
            try
            {
                // Only errors are handled; warnings are left to other handling.
                if (msg.GetSeverity() == FailureSeverity.Warning) return false;
                if (!JoinGuids().Contains(msg.GetFailureDefinitionId().Guid)) return false;
                if (!msg.HasResolutionOfType(FailureResolutionType.DetachElements)) return false;
                // The resolution type must be chosen before ResolveFailure, which applies the
                // currently selected resolution.
                msg.SetCurrentResolutionType(FailureResolutionType.DetachElements);
                accessor.ResolveFailure(msg);
                return true;
            }
            catch { return false; }
        }

        /// <summary>在交易上掛一層處理「不能相連」失敗的 FailuresPreprocessor。</summary>
        public static void Attach(Transaction t)
        {
            try
            {
                var opts = t.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(new JoinFailurePreprocessor());
                t.SetFailureHandlingOptions(opts);
            }
            catch { }
        }

        private sealed class JoinFailurePreprocessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                bool any = false;
                // The message list is copied with ToList before resolving, so resolutions do not
                // change the sequence being enumerated.
                foreach (FailureMessageAccessor msg in accessor.GetFailureMessages().ToList())
                    if (JoinFailures.TryUnjoin(accessor, msg)) any = true;
                // After at least one detach it asks to proceed with the commit; otherwise Continue
                // leaves the failures to default processing.
                return any ? FailureProcessingResult.ProceedWithCommit
                           : FailureProcessingResult.Continue;
            }
        }
    }
}
