// Stand-in for Revit's API: Autodesk.Revit.DB.SubTransaction, a part of an open transaction that can be rolled back alone.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Start snapshots the document and RollBack restores that snapshot, so only the changes made
    /// since Start are undone. IsValidObject is always true in this stub, even after Dispose,
    /// unlike Revit, where a disposed object reports false.
    /// </summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private ModelSnapshot _snapshot;

        public SubTransaction(Document document) { _document = document; }

        public bool IsValidObject => true;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (_document.CurrentTransaction == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            _snapshot = _document.TakeSnapshot();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            _document.Restore(_snapshot);
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }
}
