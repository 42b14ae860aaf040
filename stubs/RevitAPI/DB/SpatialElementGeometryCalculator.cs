// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: a room's solid is the host's work; the result holds an empty solid.</summary>
    public class SpatialElementGeometryCalculator
    {
        public SpatialElementGeometryCalculator(Document document, SpatialElementBoundaryOptions options) { }
        public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement spatialElement) => new SpatialElementGeometryResults();
    }
}
