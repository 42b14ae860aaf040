// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Extrusion : GenericForm
    {
        public Sketch Sketch { get; set; } = new Sketch();
        public double StartOffset { get; set; }
        public double EndOffset { get; set; }
    }
}
