// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Extrusion : GenericForm
    {
        public CurveArrArray Sketch { get; set; }
        public SketchPlane SketchPlane { get; set; }
        public double StartOffset { get; set; }
        public double EndOffset { get; set; }
    }
}
