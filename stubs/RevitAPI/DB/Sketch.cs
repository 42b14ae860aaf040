// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>The sketch of a form: its profile loops on a sketch plane.</summary>
    public class Sketch : SketchBase
    {
        public CurveArrArray Profile { get; set; } = new CurveArrArray();
        public SketchPlane SketchPlane { get; set; }
    }
}
