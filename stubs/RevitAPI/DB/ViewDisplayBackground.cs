// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class ViewDisplayBackground
    {
        public static ViewDisplayBackground CreateSky() => new ViewDisplayBackground();
        public static ViewDisplayBackground CreateGradient(Color skyColor, Color horizonColor, Color groundColor) => new ViewDisplayBackground();
    }
}
