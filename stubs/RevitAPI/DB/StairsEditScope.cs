// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Edits a stair in its own scope: Start makes the stair in the document.</summary>
    public class StairsEditScope : System.IDisposable
    {
        private readonly Document _document;
        public StairsEditScope(Document document, string transactionName) { _document = document; }
        public ElementId Start(ElementId baseLevelId, ElementId topLevelId) => _document.Add(new Autodesk.Revit.DB.Architecture.Stairs()).Id;
        public TransactionStatus Commit(IFailuresPreprocessor failuresPreprocessor) => TransactionStatus.Committed;
        public void Dispose() { }
    }
}
