// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SubTransaction : System.IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public SubTransaction(Document document) { Document = document; }
        public Document Document { get; }
        public TransactionStatus Start() => _status = TransactionStatus.Started;
        /// <summary>
        /// Commit and RollBack never check that Start ran, unlike Revit, which throws.
        /// </summary>
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => _status;
        public void Dispose() { if (_status == TransactionStatus.Started) _status = TransactionStatus.RolledBack; }
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
    }
}
