// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: changes apply at once in memory; the status is tracked only.</summary>
    public class Transaction : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;
    
        public Transaction(Document document) { Document = document; }
        public Transaction(Document document, string name) { Document = document; Name = name; }
    
        public Document Document { get; }
        public string Name { get; set; }
    
        public TransactionStatus Start() => _status = TransactionStatus.Started;
        public TransactionStatus Start(string name) { Name = name; return Start(); }
        /// <summary>
        /// Always reports Committed here, with no check that the transaction was started; in Revit,
        /// committing an unstarted transaction throws, and failure processing can end a commit
        /// rolled back.
        /// </summary>
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public FailureHandlingOptions GetFailureHandlingOptions() => new FailureHandlingOptions();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { }
        public void Dispose() { if (_status == TransactionStatus.Started) _status = TransactionStatus.RolledBack; }
        public TransactionStatus Commit(FailureHandlingOptions options) => Commit();
    }
}
