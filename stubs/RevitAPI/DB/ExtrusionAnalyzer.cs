// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Finding a solid's extrusion base is the host's geometry work: the base here is a face with no edges.</summary>
    public class ExtrusionAnalyzer
    {
        private ExtrusionAnalyzer() { }
        public static ExtrusionAnalyzer Create(Solid solid, Plane plane, XYZ direction) => new ExtrusionAnalyzer();
        public Face GetExtrusionBase() => new Face();
    }
}
