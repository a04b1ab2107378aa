/*
 * Extension methods wrap the commit of Revit transactions, sub-transactions and transaction groups
 * so that any status other than Committed raises NotAppliedException instead of being returned.
 * Matching rollback helpers undo only objects that are still valid, started and not ended, and
 * they swallow any exception. The exception takes its localized message from Text and carries the
 * transaction name when that name can be read.
 */
using System;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO
{
    /// <summary>
    /// Transaction commit 시 실제 적용 여부를 강제 검증합니다.
    /// 모든 Commit 결과 == Committed (값 3)일 때만 정상으로 간주합니다.
    /// </summary>
    public static class TxCheck
    {
        public static TransactionStatus CommitOrThrow(this Transaction t)
        {
            var status = t.Commit();
            if (status != TransactionStatus.Committed)
                throw new NotAppliedException(SafeName(() => t.GetName()));
            return status;
        }

        public static TransactionStatus CommitOrThrow(this SubTransaction t)
        {
            var status = t.Commit();
            if (status != TransactionStatus.Committed)
                throw new NotAppliedException(null);
            return status;
        }

        public static TransactionStatus CommitOrThrow(this TransactionGroup t)
        {
            var status = t.Commit();
            if (status != TransactionStatus.Committed)
                throw new NotAppliedException(SafeName(() => t.GetName()));
            return status;
        }

        public static TransactionStatus RollBackIfOpen(this Transaction t)
        {
            try
            {
                // Null is checked first and IsValidObject before HasStarted, so an invalid object
                // is never asked for its state.
                if (t != null && t.IsValidObject && t.HasStarted() && !t.HasEnded())
                    return t.RollBack();
            }
            catch { /* swallow */ }
            // RolledBack is returned whether nothing was open or the rollback threw.
            return TransactionStatus.RolledBack;
        }

        public static TransactionStatus RollBackIfOpen(this SubTransaction t)
        {
            try
            {
                if (t != null && t.IsValidObject && t.HasStarted() && !t.HasEnded())
                    return t.RollBack();
            }
            catch { /* swallow */ }
            return TransactionStatus.RolledBack;
        }

        public static TransactionStatus RollBackIfOpen(this TransactionGroup t)
        {
            try
            {
                if (t != null && t.IsValidObject && t.HasStarted() && !t.HasEnded())
                    return t.RollBack();
            }
            catch { /* swallow */ }
            return TransactionStatus.RolledBack;
        }

        private static string SafeName(Func<string> f)
        {
            // Any exception becomes null.
            try { return f(); } catch { return null; }
        }

        public static string Text => Lang.T("트랜잭션 미적용", "Not Applied");
    }

    public sealed class NotAppliedException : InvalidOperationException
    {
        public string TransactionName { get; }
        public NotAppliedException(string name) : base(TxCheck.Text) { TransactionName = name; }
    }
}
