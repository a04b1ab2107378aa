// Stand-in for Revit's API: Autodesk.Revit.DB.Transaction. Start records the model, RollBack restores it (elements and
// parameter values), Commit runs the failure handling (preprocessor, then the FailuresProcessing event), reports the
// changes to updaters and DocumentChanged, and keeps the warnings left over. Regeneration is not done.
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private ModelSnapshot _snapshot;

        public Transaction(Document document) : this(document, null) { }

        public Transaction(Document document, string name)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _name = name;
        }

        internal List<FailureMessage> PostedFailures { get; } = new List<FailureMessage>();

        /// <summary>
        /// Always true here, even after Dispose; Revit's turns false once the object is disposed.
        /// </summary>
        public bool IsValidObject => true;

        public string GetName() => _name;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();

        public TransactionStatus Start(string name)
        {
            _name = name;
            return Start();
        }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(_name)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has no name.");
            if (_document.CurrentTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            if (_document.IsLinked || _document.IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document cannot be modified.");
            _snapshot = _document.TakeSnapshot();
            PostedFailures.Clear();
            _document.CurrentTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => Commit(_options);

        public TransactionStatus Commit(FailureHandlingOptions options)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            var (added, deleted, modified) = _snapshot.Compare(_document.AllElements);
            UpdaterRegistry.Run(_document, added, deleted, modified);
            var messages = PostedFailures.Select(f => new FailureMessageAccessor(f)).ToList();
            if (messages.Count > 0)
            {
                var accessor = new FailuresAccessor(_document, messages, options);
                var result = options.GetFailuresPreprocessor()?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
                if (result != FailureProcessingResult.ProceedWithRollBack)
                    result = _document.Application.OnFailuresProcessing(accessor) ?? result;
                if (result == FailureProcessingResult.ProceedWithRollBack || accessor.HasUnresolvedErrors())
                    return RollBack();
                _document.KeepWarnings(accessor.RemainingWarnings());
            }
            (added, deleted, modified) = _snapshot.Compare(_document.AllElements);
            _document.CurrentTransaction = null;
            _status = TransactionStatus.Committed;
            if (added.Count + deleted.Count + modified.Count > 0) _document.IsModified = true;
            _document.Application.OnDocumentChanged(new DocumentChangedEventArgs(_document, added, deleted, modified));
            return _status;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.Restore(_snapshot);
            _document.CurrentTransaction = null;
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }
}
