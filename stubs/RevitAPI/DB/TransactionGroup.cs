// Stand-in for Revit's API: Autodesk.Revit.DB.TransactionGroup, transactions kept (Commit/Assimilate) or undone (RollBack) together.
namespace Autodesk.Revit.DB
{
    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private ModelSnapshot _snapshot;

        public TransactionGroup(Document document) : this(document, null) { }

        public TransactionGroup(Document document, string name)
        {
            _document = document;
            _name = name;
        }

        public bool IsValidObject => true;
        public string GetName() => _name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public TransactionStatus Start(string name)
        {
            _name = name;
            return Start();
        }

        public TransactionStatus Start()
        {
            // A group already started is not rejected here; it just takes a new snapshot, while
            // Revit throws.
            if (_document.CurrentTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open in the document.");
            _snapshot = _document.TakeSnapshot();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        /// <summary>
        /// Same as Commit here; in Revit, Assimilate merges the group's transactions into one undo
        /// item, while Commit keeps them separate.
        /// </summary>
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);

        public TransactionStatus RollBack()
        {
            End(TransactionStatus.RolledBack);
            _document.Restore(_snapshot);
            return _status;
        }

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has not been started.");
            if (_document.CurrentTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is still open in the group.");
            return _status = status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }
}
