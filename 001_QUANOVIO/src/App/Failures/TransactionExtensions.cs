/*
 * Extends Revit transactions with a rollback that passes only a started, unfinished transaction to
 * TxCheck.RollBackIfOpen and discards any exception it raises.
 */
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace App.Failures
{
    internal static class TransactionExtensions
    {
        public static void RollBackSafely(this Transaction transaction)
        {
            try
            {
                if (transaction.HasStarted() && !transaction.HasEnded()) { QUANOVIO.TxCheck.RollBackIfOpen(transaction); }
            }
            catch { }
        }
    }
}
