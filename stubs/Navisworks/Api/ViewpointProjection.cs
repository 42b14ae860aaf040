// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    public enum ViewpointProjection
    {
        Perspective = 0,
        Orthographic = 1
    }
}
