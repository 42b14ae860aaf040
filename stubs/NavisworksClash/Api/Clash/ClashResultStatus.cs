// Stand-in for the Navisworks host API, Clash Detective (see README, 'Stand-ins'): only what the plug-in reads.
namespace Autodesk.Navisworks.Api.Clash
{
    public enum ClashResultStatus
    {
        New,
        Active,
        Reviewed,
        Approved,
        Resolved
    }
}
