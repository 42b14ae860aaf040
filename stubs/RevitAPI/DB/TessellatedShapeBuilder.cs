// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TessellatedShapeBuilder
    {
        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }
        public ElementId GraphicsStyleId { get; set; }
        private TessellatedShapeBuilderResult _result;
        public void OpenConnectedFaceSet(bool isSolid) { }
        public void AddFace(TessellatedFace face) { }
        public void CloseConnectedFaceSet() { }
        /// <summary>Stand-in: meshing faces into geometry is the host's work; the result holds none.</summary>
        public void Build() => _result = new TessellatedShapeBuilderResult();
        public TessellatedShapeBuilderResult GetBuildResult() => _result ?? new TessellatedShapeBuilderResult();
        public bool DoesFaceHaveEnoughLoopsAndVertices(TessellatedFace face) => face != null;
    }
}
