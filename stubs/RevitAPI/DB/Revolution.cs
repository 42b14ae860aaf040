// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Revolution : GenericForm
    {
        public Sketch Sketch { get; set; } = new Sketch();
        public CurveElement Axis { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
    }
}
