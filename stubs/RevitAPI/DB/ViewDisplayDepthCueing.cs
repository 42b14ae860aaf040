// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewDisplayDepthCueing
    {
        public bool EnableDepthCueing { get; set; }
        public int StartPercentage { get; private set; }
        public int EndPercentage { get; private set; } = 100;
        public int FadeTo { get; set; }
        public void SetStartEndPercentages(int startPercentage, int endPercentage) { StartPercentage = startPercentage; EndPercentage = endPercentage; }
    }
}
