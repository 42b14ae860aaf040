// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
namespace Autodesk.Navisworks.Api
{
    public class ApplicationVersion
    {
        public string RuntimeProductName { get; set; } = "Navisworks (stand-in)";
    }
}
