// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>Edit scope of a topography surface's points (stand-in: records its state only).</summary>
    public class TopographyEditScope : System.IDisposable
    {
        public TopographyEditScope(Document document, string transactionName) { Document = document; Name = transactionName; }
        public Document Document { get; }
        public string Name { get; }
        public bool IsActive { get; private set; }
        public TransactionStatus Start(ElementId topoSurfaceId) { IsActive = true; return TransactionStatus.Started; }
        public TransactionStatus Commit(IFailuresPreprocessor preprocessor) { IsActive = false; return TransactionStatus.Committed; }
        public void Dispose() { IsActive = false; }
    }
}
