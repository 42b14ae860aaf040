// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SolidOrShellTessellationControls
    {
        public double LevelOfDetail { get; set; }
        public double MinAngleInTriangle { get; set; }
    }
}
