// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewDisplaySketchyLines
    {
        public bool EnableSketchyLines { get; set; }
        public int Jitter { get; set; }
        public int Extension { get; set; }
    }
}
