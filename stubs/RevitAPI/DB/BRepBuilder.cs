// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: building boundary representations is the host's work; Finish reports failure.</summary>
    public class BRepBuilder : System.IDisposable
    {
        public BRepBuilder(BRepType bRepType) { }
        public BRepBuilderGeometryId AddFace(BRepBuilderSurfaceGeometry surfaceGeometry, bool bFaceIsReversed) => new BRepBuilderGeometryId();
        public BRepBuilderGeometryId AddLoop(BRepBuilderGeometryId faceId) => new BRepBuilderGeometryId();
        public BRepBuilderGeometryId AddEdge(BRepBuilderEdgeGeometry edgeGeometry) => new BRepBuilderGeometryId();
        public BRepBuilderGeometryId AddCoEdge(BRepBuilderGeometryId loopId, BRepBuilderGeometryId edgeId, bool bCoEdgeIsReversed) => new BRepBuilderGeometryId();
        public void FinishLoop(BRepBuilderGeometryId loopId) { }
        public void FinishFace(BRepBuilderGeometryId faceId) { }
        public void SetFaceMaterialId(BRepBuilderGeometryId faceId, ElementId materialId) { }
        public BRepBuilderOutcome Finish() => BRepBuilderOutcome.Failure;
        public bool IsResultAvailable() => false;
        public Solid GetResult() => null;
        public void Dispose() { }
    }
}
