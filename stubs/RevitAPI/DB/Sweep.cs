// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Sweep : GenericForm
    {
        public Sketch ProfileSketch { get; set; }
        public Sketch PathSketch { get; set; }
        /// <summary>Stand-in: set only for sweeps whose profile is a family or whose path is 3D.</summary>
        public object ProfileSymbol { get; set; }
        public object Path3d { get; set; }
    }
}
