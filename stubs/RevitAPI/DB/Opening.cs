// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Opening : Element
    {
        public bool IsRectBoundary { get; set; }
        public CurveArray BoundaryCurves { get; set; } = new CurveArray();
        public Element Host { get; set; }
        public System.Collections.Generic.IList<XYZ> BoundaryRect { get; set; } = new System.Collections.Generic.List<XYZ>();
    }
}
