// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    public static class UnitConversion
    {
        /// <summary>Factor from one length unit to another; metres is the only unit here.</summary>
        public static double ScaleFactor(Units from, Units to) => 1.0;
    }
}
