// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TransactionGroup : System.IDisposable
    {
        public TransactionGroup(Document document, string name) { Document = document; Name = name; }
        public Document Document { get; }
        public string Name { get; set; }
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public TransactionStatus Start() => _status = TransactionStatus.Started;
        /// <summary>
        /// Only sets the status here; Revit merges the group's committed transactions into a single
        /// undo record.
        /// </summary>
        public TransactionStatus Assimilate() => _status = TransactionStatus.Committed;
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() => _status = TransactionStatus.RolledBack;
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public void Dispose() { if (_status == TransactionStatus.Started) _status = TransactionStatus.RolledBack; }
    }
}
