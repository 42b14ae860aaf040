// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Blend : GenericForm
    {
        public Sketch BottomSketch { get; set; } = new Sketch();
        public Sketch TopSketch { get; set; } = new Sketch();
        public double BottomOffset { get; set; }
        public double TopOffset { get; set; }
    }
}
