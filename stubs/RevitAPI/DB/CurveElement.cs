// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }
        public GraphicsStyle LineStyle { get; set; }
        public CurveElementType CurveElementType { get; set; } = CurveElementType.ModelCurve;
        public SketchPlane SketchPlane { get; set; }
    }
}
