// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        public string Number { get; set; } = string.Empty;
        public double Area { get; set; }
        public double Perimeter { get; set; }
        public Level Level { get; set; }

        /// <summary>Stand-in: the outline loops a caller set; the host would compute them.</summary>
        public System.Collections.Generic.IList<System.Collections.Generic.IList<BoundarySegment>> Boundary { get; set; } =
            new System.Collections.Generic.List<System.Collections.Generic.IList<BoundarySegment>>();

        public System.Collections.Generic.IList<System.Collections.Generic.IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => Boundary;
    }
}
